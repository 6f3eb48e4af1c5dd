/*
 * Draws a procedural map as a UI graphic: contour rings, a lake and a dashed route with camp
 * markers, all rebuilt in OnPopulateMesh. Zoom, ResetView, drag and scroll change the shared zoom
 * and pan fields, then mark the vertices dirty so every shape is remapped through Point on the
 * next rebuild.
 */
using UnityEngine; using UnityEngine.UI; using UnityEngine.EventSystems;
namespace Zalmevel.CentralHub {
[RequireComponent(typeof(CanvasRenderer))]
public sealed class ExpeditionTerrain : MaskableGraphic, IDragHandler, IScrollHandler { public bool dark; public float zoom=1f; Vector2 pan; VertexHelper mesh;
/// <summary>
/// Zoom stays between 0.8 and 2.5, so further scrolling past a limit has no effect.
/// </summary>
public void Zoom(float amount){zoom=Mathf.Clamp(zoom+amount,.8f,2.5f);SetVerticesDirty();}
public void ResetView(){zoom=1;pan=Vector2.zero;SetVerticesDirty();}
/// <summary>
/// Dividing by the canvas scale factor, floored at 0.1, turns screen pixels into canvas units. Pan
/// is capped at 200 units from centre.
/// </summary>
public void OnDrag(PointerEventData e){float scale=GetComponentInParent<Canvas>().scaleFactor;pan+=e.delta/Mathf.Max(.1f,scale);pan=Vector2.ClampMagnitude(pan,200);SetVerticesDirty();}
public void OnScroll(PointerEventData e){Zoom(e.scrollDelta.y*.08f);}
/// <summary>
/// Coordinate 0.5,0.5 is the rect centre; at zoom 2, x=1 lands one full rect width right of centre.
/// </summary>
Vector2 Point(float x,float y){var r=rectTransform.rect;return r.center+new Vector2(x-.5f,y-.5f)*r.size*zoom+pan;}
protected override void OnPopulateMesh(VertexHelper vh){
// Kept so Triangle and Line can append to this rebuild's helper.
mesh=vh;vh.Clear();
Color contour=dark?new Color(.57f,.7f,.59f,.25f):new Color(.3f,.42f,.32f,.25f);
// Four contour bodies of 18 rings each; every fifth ring is drawn thicker.
for(int terrace=0;terrace<4;terrace++){for(int level=1;level<=18;level++){
float cx=new[]{.15f,.88f,.3f,.8f}[terrace],cy=new[]{.77f,.72f,.08f,.04f}[terrace],widthBand=level%5==0?1.25f:.65f;
// The loop runs to i=130, which returns to angle 2π and closes the ring. The x offset is stretched
// 1.5 times.
Vector2 previous=Vector2.zero;for(int i=0;i<=130;i++){float a=i*Mathf.PI*2/130f,radius=level*.015f*(1f+.13f*Mathf.Sin(a*3+terrace)+.07f*Mathf.Cos(a*7));Vector2 p=Point(cx+Mathf.Cos(a)*radius*1.5f,cy+Mathf.Sin(a)*radius);if(i>0)Line(previous,p,widthBand,contour);previous=p;}}}
// The lake: a filled fan of triangles with an outline.
Color lake=dark?new Color(.15f,.29f,.31f,1):new Color(.57f,.73f,.73f,1),route=dark?HubTheme.Hex("DBAC70"):HubTheme.Hex("A35C36");
Vector2 lakeCenter=Point(.58f,.49f);int lakeSlices=100;
for(int i=0;i<lakeSlices;i++){float a0=i*Mathf.PI*2/lakeSlices,a1=(i+1)*Mathf.PI*2/lakeSlices;Triangle(lakeCenter,Lake(a0),Lake(a1),lake);Line(Lake(a0),Lake(a1),1.5f,new Color(.35f,.52f,.50f,1));}
// A dashed route with four round camp markers along it.
int routeSlices=100;for(int i=0;i<routeSlices;i++){float t0=i/(float)routeSlices,t1=(i+1)/(float)routeSlices;if((i % 4)!=3)Line(Route(t0),Route(t1),2.3f,route);}
// Camps sit at t=0, 1/3, 2/3 and 1, each a 24-slice disc with a radius of 5 units that zoom does
// not scale.
for(int i=0;i<4;i++){Vector2 center=Route(i/3f);for(int j=0;j<24;j++){float a0=j*Mathf.PI/12,a1=(j+1)*Mathf.PI/12;Triangle(center,center+new Vector2(Mathf.Cos(a0),Mathf.Sin(a0))*5,center+new Vector2(Mathf.Cos(a1),Mathf.Sin(a1))*5,route);}}
}
Vector2 Lake(float a){float r=1+.18f*Mathf.Sin(a*3)+.08f*Mathf.Cos(a*7);return Point(.58f+Mathf.Cos(a)*.19f*r,.49f+Mathf.Sin(a)*.18f*r);}
Vector2 Route(float t){return Point(.13f+t*.67f,.24f+Mathf.Sin(t*5.3f)*.14f+t*.46f);}
void Triangle(Vector2 a,Vector2 b,Vector2 c,Color tint){int i=mesh.currentVertCount;mesh.AddVert(a,tint,Vector4.zero);mesh.AddVert(b,tint,Vector4.zero);mesh.AddVert(c,tint,Vector4.zero);mesh.AddTriangle(i,i+1,i+2);}
/// <summary>
/// Each end is offset by half the width along the perpendicular, and two triangles form the quad.
/// </summary>
void Line(Vector2 a,Vector2 b,float width,Color tint){Vector2 n=new Vector2(-(b-a).y,(b-a).x).normalized*width*.5f;Triangle(a-n,a+n,b+n,tint);Triangle(a-n,b+n,b-n,tint);}
}}
