// Stand-in for the game's Il2CppSLZ.Marrow assembly: a gun that the host fires, the player's rig and hands.
using BoneLib;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Gun : Behaviour
    {
        public Transform firePointTransform;
        public float muzzleVelocity;

        // BoneLib's hook runs after the game's own shot, which the stand-in does not simulate.
        public void Fire() => Hooking.PostFireGun(this);
    }

    public class RigManager : Behaviour
    {
    }

    public class Hand : Behaviour
    {
        public GameObject heldObject;
    }
}
