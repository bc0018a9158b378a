/*
 * Picks a span along a weapon's axis to coat with oil and builds a mesh holding only the part of a
 * source mesh inside that span. Select sizes and places the span per WeaponKind, and Surface clips
 * each source triangle to it through ClipTriangle and Plane. Resources destroys the meshes listed
 * in it when its object is destroyed.
 */
using System;
using UnityEngine;
namespace PassiveTree{public static class OilCoverage{
/// <summary>
/// Min and Max are positions measured along Axis, so the test projects the point onto Axis, with a
/// small tolerance at both ends.
/// </summary>
public struct Region{public Vector3 Centre,Axis,Direction;public float Min,Max,Length;public bool Partial;public bool Contains(Vector3 p){float a=Vector3.Dot(p,Axis);return a>=Min-0.00001f&&a<=Max+0.00001f;}}
public struct Vertex{public Vector3 Position,Normal;public Vector2 UV;public Vertex(Vector3 p,Vector3 n,Vector2 uv){Position=p;Normal=n;UV=uv;}}
/// <summary>
/// Kinds without a case coat the whole length.
/// </summary>
public static float Fraction(WeaponKind kind){switch(kind){case WeaponKind.Spears:return 0.18f;case WeaponKind.Polearms:return 0.28f;case WeaponKind.Axes:case WeaponKind.Pickaxes:return 0.32f;case WeaponKind.Clubs:return 0.36f;case WeaponKind.Knives:return 0.70f;case WeaponKind.Swords:return 0.82f;}return 1f;}
public static float MaximumLength(WeaponKind kind){switch(kind){case WeaponKind.Spears:return 0.55f;case WeaponKind.Polearms:return 0.90f;case WeaponKind.Knives:return 0.50f;default:return float.MaxValue;}}
/// <summary>
/// Example: Spears, length 2, centre projecting to 0, so a=-1 and b=1. Then want=min(2, 0.55,
/// 0.36)=0.36. With equal widths the positive end wins because |b|&gt;=|a|, so Min=0.64 and Max=1.
/// Widths decide the end only when they differ by more than 15% of the larger one; the wider side
/// is then kept.
/// </summary>
public static Region Select(WeaponKind kind,Vector3 centre,Vector3 axis,float length,float negativeWidth,float positiveWidth){float c=Vector3.Dot(centre,axis);float a=c-length*0.5f,b=c+length*0.5f;float want=Math.Min(length,Math.Min(MaximumLength(kind),length*Fraction(kind)));bool weighted=(kind==WeaponKind.Spears||kind==WeaponKind.Polearms||kind==WeaponKind.Axes||kind==WeaponKind.Pickaxes||kind==WeaponKind.Clubs)&&Math.Max(negativeWidth,positiveWidth)>0.00000001f&&Math.Abs(negativeWidth-positiveWidth)>Math.Max(negativeWidth,positiveWidth)*0.15f;bool positive=weighted?positiveWidth>negativeWidth:Math.Abs(b)>=Math.Abs(a);float min=positive?b-want:a;float max=positive?b:a+want;return new Region{Centre=centre+axis*((min+max)*0.5f-c),Axis=axis,Direction=want>=length-0.001f?axis:(positive?axis:-axis),Min=min,Max=max,Length=want,Partial=want<length-0.001f};}
/// <summary>
/// The ratio is clamped to 0.06–2.5, and a source length under 0.05 counts as 0.05.
/// </summary>
public static float ParticleScale(float sourceLength,float targetLength){return Math.Max(0.06f,Math.Min(2.5f,targetLength/Math.Max(0.05f,sourceLength)));}
private static Vertex Mix(Vertex a,Vertex b,float t){return new Vertex(a.Position+(b.Position-a.Position)*t,a.Normal+(b.Normal-a.Normal)*t,a.UV+(b.UV-a.UV)*t);}
/// <summary>
/// Clips a polygon against one plane, measured in model space. An edge that changes side adds its
/// crossing point, interpolated at t=pd/(pd-cd).
/// </summary>
private static System.Collections.Generic.List<Vertex> Plane(System.Collections.Generic.List<Vertex> input,Matrix4x4 toModel,Vector3 axis,float bound,bool greater){
   var o=new System.Collections.Generic.List<Vertex>(5); if(input.Count==0)return o;
   Func<Vertex,float> f=v=>Vector3.Dot(toModel.MultiplyPoint3x4(v.Position),axis)-bound;
   Func<float,bool> keep=v=>greater?v>=0:v<=0;
   // Starting from the last vertex also handles the closing edge.
   Vertex prev=input[input.Count-1];float pd=f(prev);bool pk=keep(pd);
   foreach(var cur in input){float cd=f(cur);bool ck=keep(cd);
      if(pk!=ck)o.Add(Mix(prev,cur,pd/(pd-cd)));
      if(ck)o.Add(cur);
      prev=cur;pd=cd;pk=ck;
   }
   return o;
}
public static System.Collections.Generic.List<Vertex> ClipTriangle(Vertex a,Vertex b,Vertex c,Matrix4x4 toModel,Region region){
   // Two planes cut a triangle into zero to five vertices.
   return Plane(Plane(new System.Collections.Generic.List<Vertex>{a,b,c},toModel,region.Axis,region.Min,true),toModel,region.Axis,region.Max,false);
}
/// <summary>
/// When the region covers the full length, the source instance itself is returned. An unreadable
/// source gives null.
/// </summary>
public static Mesh Surface(Mesh source,Matrix4x4 toModel,Region region){if(!region.Partial)return source;if(!source.isReadable)return null;
   // Normals or UVs whose count differs from the vertex count fall back to up and zero.
   var verts=source.vertices;var normals=source.normals;var uv=source.uv;Func<int,Vertex>V=i=>new Vertex(verts[i],normals.Length==verts.Length?normals[i]:Vector3.up,uv.Length==verts.Length?uv[i]:Vector2.zero);
   var pos=new System.Collections.Generic.List<Vector3>();var nrm=new System.Collections.Generic.List<Vector3>();var tex=new System.Collections.Generic.List<Vector2>();var subs=new System.Collections.Generic.List<int[]>();
   for(int sm=0;sm<source.subMeshCount;sm++){if(source.GetTopology(sm)!=MeshTopology.Triangles)return null;var idx=source.GetTriangles(sm);var sub=new System.Collections.Generic.List<int>();
      for(int i=0;i<idx.Length;i+=3){var clipped=ClipTriangle(V(idx[i]),V(idx[i+1]),V(idx[i+2]),toModel,region);
         // The clipped polygon is fanned from its first vertex. Vertices are not shared, and
         // normals are renormalized because interpolation shortens them.
         for(int j=1;j+1<clipped.Count;j++)foreach(var v in new[]{clipped[0],clipped[j],clipped[j+1]}){sub.Add(pos.Count);pos.Add(v.Position);nrm.Add(v.Normal.normalized);tex.Add(v.UV);}
      }
      subs.Add(sub.ToArray());
   }
   if(pos.Count==0)return null;
   // Index buffers switch to 32-bit above 65535 vertices.
   var mesh=new Mesh{name="PT_OilWorkingSurface",indexFormat=pos.Count>65535?UnityEngine.Rendering.IndexFormat.UInt32:UnityEngine.Rendering.IndexFormat.UInt16};
   try{mesh.SetVertices(pos);mesh.SetNormals(nrm);mesh.SetUVs(0,tex);mesh.subMeshCount=subs.Count;for(int i=0;i<subs.Count;i++)mesh.SetTriangles(subs[i],i,false);mesh.RecalculateBounds();return mesh;}
   catch{UnityEngine.Object.Destroy(mesh);throw;}
}
public sealed class Resources:MonoBehaviour{public readonly System.Collections.Generic.List<Mesh> Meshes=new System.Collections.Generic.List<Mesh>();
   void OnDestroy(){foreach(var m in Meshes)if(m!=null)UnityEngine.Object.Destroy(m);Meshes.Clear();}
}
} }
