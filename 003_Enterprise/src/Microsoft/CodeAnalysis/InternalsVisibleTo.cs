using System;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Aurora")]

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Marker type that the compiler-support attributes below rely on; it stays internal so it is
    /// not exposed outside the assembly.
    /// </summary>
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;
        /// <summary>
        /// Gets the <see cref="NullableAttribute"/> with the given <see cref="T:byte[]"/>.
        /// </summary>
        public NullableAttribute(byte[] value)
        {
            NullableFlags = value;
        }

        /// <summary>
        /// Gets the <see cref="NullableAttribute"/> with zero-th element
        /// of <see cref="T:byte[]"/> initialized to the given value.
        /// </summary>
        public NullableAttribute(byte value)
        {
            NullableFlags = new[] { value };
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;
        /// <summary>
        /// Gets the <see cref="NullableContextAttribute"/> with the <see cref="Flag"/> initialized to <paramref name="value"/>.
        /// </summary>
        public NullableContextAttribute(byte value)
        {
            Flag = value;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NativeIntegerAttribute : Attribute
    {
        public readonly bool[] TransformFlags;
        /// <summary>
        /// Initializes a new instance of <see cref="System.Runtime.CompilerServices.NativeIntegerAttribute"/>.
        /// </summary>
        public NativeIntegerAttribute()
        {
            TransformFlags = new[] { true };
        }

        /// <summary>
        /// Initializes a new instance of <see cref="System.Runtime.CompilerServices.NativeIntegerAttribute"/>.
        /// </summary>
        public NativeIntegerAttribute(bool[] transformFlags)
        {
            TransformFlags = transformFlags;
        }
    }
}
