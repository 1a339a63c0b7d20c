// Stand-in for UnityEngine's HumanBodyBones (Unity can't be had here): the bone names the mod asks an Animator for.
namespace UnityEngine
{
    public enum HumanBodyBones
    {
        LeftUpperLeg = 1,
        RightUpperLeg = 2,
        LeftLowerLeg = 3,
        RightLowerLeg = 4,
        LeftFoot = 5,
        RightFoot = 6,
        RightUpperArm = 14,
        RightLowerArm = 16,
        RightHand = 18
    }
}
