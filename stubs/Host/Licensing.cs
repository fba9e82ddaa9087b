// Stand-in for the host application's licensing attribute (see README). It has no effect.
using System;

namespace Slps.ProtectionAttributes
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class FeatureAttribute : Attribute
    {
        public FeatureAttribute(string feature)
        {
            Feature = feature;
        }

        public string Feature { get; }
    }
}
