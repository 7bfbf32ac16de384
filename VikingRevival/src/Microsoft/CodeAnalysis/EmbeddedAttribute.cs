/*
 * Declares an empty, sealed marker attribute with no members or usage restrictions.
 */
namespace Microsoft.CodeAnalysis
{
    using System;

    sealed class EmbeddedAttribute : Attribute { }
}
