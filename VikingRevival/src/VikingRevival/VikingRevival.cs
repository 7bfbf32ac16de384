/*
 * Forces slowed walking for any character the plugin reports as locked, lowers the camera for it,
 * and bends a locked, living player's skeleton into a prone crawl. CrawlPatch's Prefix picks a
 * speed, stores it in Speeds and sets the walk fields; its Finalizer puts them back.
 * CrawlSpeedPatch reads Speeds so status effects can't change that speed. DownedPose layers bone
 * offsets on the animated pose in LateUpdate and undoes them on later frames.
 */
using System; using System.Collections.Generic; using System.Linq; using HarmonyLib; using UnityEngine; using VikingRevival.Core;
namespace VikingRevival; [HarmonyPatch(typeof(Character),"UpdateWalking")] static class CrawlPatch{
/// <summary>
/// Speeds holds an entry only between Prefix and Finalizer of one UpdateWalking call.
/// </summary>
internal static readonly Dictionary<Character,float> Speeds=new(); private static readonly AccessTools.FieldRef<Character,bool> Walk=AccessTools.FieldRefAccess<Character,bool>("m_walk");
/// <summary>
/// Axes come from local move direction: (0.3,0,-0.8) has |x|&lt;|z| and z&lt;0, so the backward
/// multiplier applies; walkSpeed 2 times 0.5 gives 1. Equal |x| and |z| fall to forward or
/// backward.
/// </summary>
static void Prefix(Character __instance,out(float speed,bool walk,bool crawling) __state){ __state=(__instance.m_walkSpeed,Walk(__instance),false); var p=Plugin.Instance; if(p==null||!p.Locked(__instance))return; Vector3 d=__instance.transform.InverseTransformDirection(__instance.GetMoveDir()); Rules r=p.Rules; float m=(float)(Math.Abs(d.x)>Math.Abs(d.z)?r.CrawlLateralSpeedMultiplier:d.z<0?r.CrawlBackwardSpeedMultiplier:r.CrawlForwardSpeedMultiplier); float s=__instance.m_walkSpeed*m; __state.crawling=true; Speeds[__instance]=s; Walk(__instance)=true; __instance.m_walkSpeed=s; __instance.SetRun(false);}
/// <summary>
/// Finalizer runs even if UpdateWalking throws, so speed, walk flag and Speeds always revert;
/// returning the exception lets it propagate.
/// </summary>
static Exception? Finalizer(Character __instance,(float speed,bool walk,bool crawling) __state,Exception? __exception){ if(__state.crawling){ __instance.m_walkSpeed=__state.speed; Walk(__instance)=__state.walk; Speeds.Remove(__instance);} return __exception;}}
/// <summary>
/// The stored crawl speed replaces the status-effect result only while Speeds holds this character.
/// </summary>
[HarmonyPatch(typeof(SEMan),"ApplyStatusEffectSpeedMods")] static class CrawlSpeedPatch{static readonly AccessTools.FieldRef<SEMan,Character> Character=AccessTools.FieldRefAccess<SEMan,Character>("m_character");static void Postfix(SEMan __instance,ref float speed){if(CrawlPatch.Speeds.TryGetValue(Character(__instance),out var value))speed=value;}}
[HarmonyPatch(typeof(GameCamera),"GetCameraBaseOffset")] static class CameraPatch{static void Postfix(Player player,ref Vector3 __result){if(Plugin.Instance!=null&&Plugin.Instance.Locked(player))__result=Vector3.up*.7f;}}
public sealed class DownedPose:MonoBehaviour{private readonly Dictionary<Transform,Quaternion> original=new();private Player player=null!;private Animator animator=null!;private Transform hips=null!,leftArm=null!,rightArm=null!,leftLeg=null!,rightLeg=null!,leftKnee=null!,rightKnee=null!;private float blend;private Vector3 hipsPosition;private bool applied;private void Awake(){player=GetComponent<Player>();animator=GetComponentInChildren<Animator>();if(!animator)return;hips=Utils.GetBoneTransform(animator,HumanBodyBones.Hips);leftArm=Utils.GetBoneTransform(animator,HumanBodyBones.LeftUpperArm);rightArm=Utils.GetBoneTransform(animator,HumanBodyBones.RightUpperArm);leftLeg=Utils.GetBoneTransform(animator,HumanBodyBones.LeftUpperLeg);rightLeg=Utils.GetBoneTransform(animator,HumanBodyBones.RightUpperLeg);leftKnee=Utils.GetBoneTransform(animator,HumanBodyBones.LeftLowerLeg);rightKnee=Utils.GetBoneTransform(animator,HumanBodyBones.RightLowerLeg);}
private void Update(){Restore();}
/// <summary>
/// Blend moves 3 per second, about a third of a second to full. Swing is up to 18 degrees times
/// speed clamped to 1; each knee adds only its positive side.
/// </summary>
private void LateUpdate(){if(!player||!animator||!hips)return;bool active=Plugin.Instance!=null&&Plugin.Instance.Locked(player)&&!player.IsDead();blend=Mathf.MoveTowards(blend,active?1f:0f,Time.deltaTime*3f);if(blend<=0f)return;Restore();hipsPosition=hips.localPosition;float speed=Mathf.Clamp01(player.GetVelocity().magnitude);float swing=Mathf.Sin(Time.time*5f)*18f*speed;Apply(hips,new Vector3(82f,0f,0f));hips.localPosition+=Vector3.down*(.72f*blend);Apply(leftArm,new Vector3(-80f+swing,0f,-20f));Apply(rightArm,new Vector3(-80f-swing,0f,20f));Apply(leftLeg,new Vector3(-10f-swing,0f,-8f));Apply(rightLeg,new Vector3(-10f+swing,0f,8f));Apply(leftKnee,new Vector3(20f+Math.Max(0f,swing),0f,0f));Apply(rightKnee,new Vector3(20f+Math.Max(0f,-swing),0f,0f));applied=true;}
/// <summary>
/// The pre-offset rotation is saved first so Restore can undo it; Slerp scales the offset by blend.
/// </summary>
private void Apply(Transform bone,Vector3 angle){if(!bone)return;original[bone]=bone.localRotation;bone.localRotation*=Quaternion.Slerp(Quaternion.identity,Quaternion.Euler(angle),blend);}
/// <summary>
/// Destroyed bones are skipped; clearing lets the next frame save fresh rotations.
/// </summary>
private void Restore(){if(!applied)return;foreach(var pair in original)if(pair.Key)pair.Key.localRotation=pair.Value;if(hips)hips.localPosition=hipsPosition;original.Clear();applied=false;}
private void OnDisable(){Restore();}
private void OnDestroy(){Restore();}}
