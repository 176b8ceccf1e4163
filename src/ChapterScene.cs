/*
 * Two Unity components animate scene objects each frame, but only while a DreamGame instance
 * exists and is not paused. ChapterSchool drifts each member around its starting point and steers
 * it away from a nearby player. ChapterCreatureMotion swings wings and tail by species and passes
 * a reveal value to every child renderer.
 */
using UnityEngine;

namespace Zhuangzi {
public sealed class ChapterSchool : MonoBehaviour {
 public int Index; Vector3 origin;
 void Start(){ origin=transform.position; }
 /// <summary>
 /// Index offsets the phases so members drift out of step. Within 16 units of the player, the
 /// target moves 6 units directly away. Rotation is skipped for tiny moves, since LookRotation
 /// needs a non-zero direction.
 /// </summary>
 void Update(){ var g=DreamGame.Instance; if(!g||g.Paused)return; var p=origin+new Vector3(Mathf.Sin(Time.time*0.5f+Index*0.1f)*5,Mathf.Sin(Time.time*0.3f+Index)*0.5f,Mathf.Cos(Time.time*0.5f+Index*0.1f)*6); var diff=transform.position-g.Player.transform.position; if(diff.magnitude<16)p+=diff.normalized*6; var move=p-transform.position; transform.position=Vector3.Lerp(transform.position,p,Time.deltaTime); if(move.sqrMagnitude>0.01f)transform.rotation=Quaternion.Slerp(transform.rotation,Quaternion.LookRotation(move),Time.deltaTime*2); }
}
public sealed class ChapterCreatureMotion : MonoBehaviour {
 public string Species; public float Fold, VisualSpan, Reveal=1; float lastReveal=-1; Transform left,right,tail,head,back,thorax; Quaternion leftRest,rightRest,tailRest; Renderer[] renderers; MaterialPropertyBlock properties; float age;
 public Vector3 Forward=>(head.position-tail.position).normalized; public Vector3 Up=>(back.position-thorax.position).normalized;
 /// <summary>
 /// Rest rotations are stored so that Update can apply its swings on top of them instead of
 /// stacking them up.
 /// </summary>
 void Awake(){foreach(var t in GetComponentsInChildren<Transform>()){if(t.name=="LeftWing")left=t;if(t.name=="RightWing")right=t;if(t.name=="Tail")tail=t;if(t.name=="HeadForward")head=t;if(t.name=="Dorsal")back=t;if(t.name=="Thorax")thorax=t;}if(left)leftRest=left.localRotation;if(right)rightRest=right.localRotation;if(tail)tailRest=tail.localRotation;renderers=GetComponentsInChildren<Renderer>();properties=new MaterialPropertyBlock();}
 /// <summary>
 /// The swing amplitude is 4.5 for kun, 1.5 while gliding, and 8.5 otherwise. Fold adds a fixed
 /// offset, so Fold=1 adds 68 degrees.
 /// </summary>
 void Update(){var g=DreamGame.Instance;if(!g||g.Paused)return;age+=Time.deltaTime;bool kun=Species=="kun";bool beating=!kun&&g.Chapters.Gliding;float s=Mathf.Sin(age*(kun?.85f:1.35f))*(kun?4.5f:beating?1.5f:8.5f)+Fold*68f;
  if(left)left.localRotation=leftRest*Quaternion.Euler(0,s,kun?Mathf.Sin(age*.6f)*1.2f:Mathf.Sin(age*1.35f-.35f)*1.8f);if(right)right.localRotation=rightRest*Quaternion.Euler(0,-s,kun?-Mathf.Sin(age*.6f)*1.2f:-Mathf.Sin(age*1.35f-.35f)*1.8f);if(tail)tail.localRotation=tailRest*Quaternion.Euler(kun?Mathf.Sin(age*.85f-.55f)*3.8f:Mathf.Sin(age*1.1f)*1.5f,0,Mathf.Sin(age*.65f)*1.5f);
  // Because lastReveal starts at -1, the first frame pushes the default Reveal of 1. After that,
  // the block is reapplied only when Reveal changes.
  if(Mathf.Abs(Reveal-lastReveal)>.0001f){properties.SetFloat("_Reveal",Reveal);foreach(var r in renderers)r.SetPropertyBlock(properties);lastReveal=Reveal;}
 }
}
}
