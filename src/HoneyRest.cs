using System.Collections.Generic;
using UnityEngine;

namespace EvlaLio
{
    // Hand-set poses for the honey beside each meat, one per hook. Empty: every honey is hung by
    // Hanging and Rack.Anchor.
    internal static class HoneyRest
    {
        internal struct Pose
        {
            public Quaternion Rotation;
            public float Scale;
            public Vector3 Position;
        }

        internal static readonly Dictionary<string, Pose[]> Poses = new Dictionary<string, Pose[]>();
    }
}
