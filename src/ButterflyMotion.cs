/*
 * Flaps two wing bones every frame and gives body directions measured between marker children that
 * Awake finds by name. Awake stores the wings' starting local rotations so that each Update sets
 * the flap on top of them rather than stacking it.
 */
using UnityEngine;

namespace Zhuangzi
{
    public sealed class ButterflyMotion : MonoBehaviour
    {
        private Transform left,right,head,tail,dorsal,thorax;
        private Quaternion leftRest,rightRest;
        public Vector3 AnatomicalForward{get{return (head.position-tail.position).normalized;}}
        public Vector3 AnatomicalUp{get{return (dorsal.position-thorax.position).normalized;}}
        private void Awake(){foreach(var child in GetComponentsInChildren<Transform>()){
            if(child.name=="LeftWing")left=child;if(child.name=="RightWing")right=child;
            if(child.name=="HeadForward")head=child;if(child.name=="TailEnd")tail=child;
            if(child.name=="Dorsal")dorsal=child;if(child.name=="Thorax")thorax=child;}
            if(left)leftRest=left.localRotation;if(right)rightRest=right.localRotation;}
        /// <summary>
        /// The flap swings from -21 to 37 degrees. The right wing gets the negated angle, so the
        /// two wings mirror each other.
        /// </summary>
        private void Update(){float flap=Mathf.Sin(Time.time*11f)*29f+8f;
            if(left)left.localRotation=leftRest*Quaternion.Euler(0,flap,0);
            if(right)right.localRotation=rightRest*Quaternion.Euler(0,-flap,0);}
    }
}
