/*
 * Fits IMGUI drawing to a 1280×720 reference layout and draws a fixed-size window that the user
 * can zoom from any corner. JormUiScale converts the screen into virtual units and pushes scales
 * onto GUI.matrix. JormResizableWindow keeps its rectangle in those units and stores its zoom in
 * PlayerPrefs. On each Draw call it handles grip input, then draws the window under a zoom scope,
 * then paints the border and grips on Repaint.
 */
using System;
using UnityEngine;
namespace JormungandrWorldSerpent
{
    internal static class JormUiScale
    {
        /// <summary>
        /// The smaller axis ratio keeps the whole reference area visible: a 2560×1080 screen gives
        /// ratios 2 and 1.5, so Factor is 1.5. The 0.01 floor keeps Width and Height from dividing
        /// by zero.
        /// </summary>
        internal static float Factor { get { return Mathf.Max(0.01f, Mathf.Min(Screen.width / 1280f,Screen.height / 720f)); } }
        internal static float Width { get { return Screen.width / Factor; } }
        internal static float Height { get { return Screen.height / Factor; } }
        internal static Scope Begin(){return new Scope(Factor);}
        internal struct Scope:IDisposable
        {
            private readonly Matrix4x4 previous;
            internal Scope(float factor){previous=GUI.matrix;GUI.matrix=previous*Matrix4x4.Scale(new Vector3(factor,factor,1f));}
            public void Dispose(){GUI.matrix=previous;}
        }
    }
    internal sealed class JormResizableWindow
    {
        /// <summary>
        /// area is in unscaled virtual units, while the layout given to GUI.Window is in zoomed
        /// units. corner is the grip being dragged, or -1 when there is none.
        /// </summary>
        private readonly string key;private readonly float designWidth;private readonly float designHeight;private Rect area;private Rect start;private Vector2 mouseStart;private float zoom=1f;private float preferred=1f;private int corner=-1;private int screenW;private int screenH;private bool ready;
        internal JormResizableWindow(string name,float width,float height){key="Jormungandr.UI."+name+".Zoom";designWidth=width;designHeight=height;}
        internal void Reset(){corner=-1;ready=false;}
        /// <summary>
        /// Largest zoom whose design size still fits the virtual screen with a 24-unit margin,
        /// capped at 2.
        /// </summary>
        private float Limit{get{return Mathf.Min(2f,Mathf.Min((JormUiScale.Width-24f)/designWidth,(JormUiScale.Height-24f)/designHeight));}}
        private float MinZoom(float max){return Mathf.Min(.65f,max);}
        private void Save(){preferred=zoom;PlayerPrefs.SetFloat(key,preferred);PlayerPrefs.Save();}
        internal void Draw(ref Rect layout,int id,GUI.WindowFunction draw,string title,GUIStyle style=null)
        {
            float width=JormUiScale.Width;float height=JormUiScale.Height;float maxZoom=Mathf.Max(.01f,Limit);
            // The saved zoom is read only on first use. On first use and after any resolution
            // change the zoom is refitted to the screen, the window is recentred and any drag is
            // dropped.
            if(!ready||screenW!=Screen.width||screenH!=Screen.height)
            {
                if(!ready)preferred=Mathf.Clamp(PlayerPrefs.GetFloat(key,1f),.65f,2f);
                zoom=Mathf.Clamp(preferred,MinZoom(maxZoom),maxZoom);
                area=new Rect((width-designWidth*zoom)*.5f,(height-designHeight*zoom)*.5f,designWidth*zoom,designHeight*zoom);ready=true;screenW=Screen.width;screenH=Screen.height;corner=-1;
            }
            Event e=Event.current;
            if(e.type==EventType.MouseDown&&e.button==0)
            {
                for(int i=0;i<4;i++)
                    if(Grip(i).Contains(e.mousePosition))
                    {
                        // A double click resets the zoom to 1, or to the largest that fits,
                        // recentres the window and saves the zoom. A single click starts a drag
                        // from the current rectangle.
                        if(e.clickCount==2)
                        {
                            zoom=Mathf.Min(1f,maxZoom);area=new Rect((width-designWidth*zoom)*.5f,(height-designHeight*zoom)*.5f,designWidth*zoom,designHeight*zoom);Save();
                        }
                        else
                        {
                            corner=i;start=area;mouseStart=e.mousePosition;
                        }
                        e.Use();break;
                    }
            }
            if(corner>=0&&e.type==EventType.MouseDrag)
            {
                // Bit 0 clear means a left grip and bit 1 clear a top grip, so 0 is top-left and 3
                // is bottom-right. The signs make an outward drag grow the window.
                bool left=(corner&1)==0;bool top=(corner&2)==0;float sx=left?-1:1;float sy=top?-1:1;Vector2 delta=e.mousePosition-mouseStart;
                // Projects the mouse delta onto the design diagonal. For a 400×300 design at zoom
                // 1, dragging the bottom-right grip 50 to the right gives 1 + 50·400/250000 =
                // 1.08.
                float projected=start.width/designWidth+(delta.x*sx*designWidth+delta.y*sy*designHeight)/(designWidth*designWidth+designHeight*designHeight);
                // The opposite corner stays fixed, so growth is bounded by that corner's distance
                // to the screen edge, less 4 units.
                float roomX=left?start.xMax-4f:width-start.xMin-4f;float roomY=top?start.yMax-4f:height-start.yMin-4f;
                float stepMax=Mathf.Max(.01f,Mathf.Min(maxZoom,Mathf.Min(roomX/designWidth,roomY/designHeight)));
                zoom=Mathf.Clamp(projected,MinZoom(stepMax),stepMax);float w=designWidth*zoom;float h=designHeight*zoom;area=new Rect(left?start.xMax-w:start.xMin,top?start.yMax-h:start.yMin,w,h);e.Use();
            }
            // rawType still reports the release when the event has been used or ignored elsewhere,
            // so the drag ends even then.
            if(corner>=0&&e.rawType==EventType.MouseUp)
            {
                corner=-1;Save();if(e.type==EventType.MouseUp)e.Use();
            }
            // Ends a drag whose release never reached this code, once the button is no longer
            // held.
            if(corner>=0&&e.type==EventType.Repaint&&!Input.GetMouseButton(0))
            {
                corner=-1;Save();
            }
            area.x=Mathf.Clamp(area.x,0f,Mathf.Max(0f,width-area.width));area.y=Mathf.Clamp(area.y,0f,Mathf.Max(0f,height-area.height));
            // Dividing by zoom lets GUI.Window lay out its content at design size while the scope
            // magnifies it.
            layout=new Rect(area.x/zoom,area.y/zoom,designWidth,designHeight);
            using(new JormUiScale.Scope(zoom))
            {
                layout=style==null?GUI.Window(id,layout,draw,title):GUI.Window(id,layout,draw,title,style);
            }
            // Picks up a move made by dragging the title bar, except during a resize.
            if(corner<0){area.x=layout.x*zoom;area.y=layout.y*zoom;}
            if(e.type==EventType.Repaint)
            {
                Color old=GUI.color;GUI.color=new Color(.9f,.74f,.43f,.9f);
                GUI.DrawTexture(new Rect(area.xMin,area.yMin,area.width,2),Texture2D.whiteTexture);GUI.DrawTexture(new Rect(area.xMin,area.yMax-2,area.width,2),Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(area.xMin,area.yMin,2,area.height),Texture2D.whiteTexture);GUI.DrawTexture(new Rect(area.xMax-2,area.yMin,2,area.height),Texture2D.whiteTexture);GUI.color=old;
                for(int i=0;i<4;i++)DrawGrip(i,e.mousePosition);
            }
        }
        private Rect Grip(int i){return new Rect((i&1)==0?area.xMin:area.xMax-28,(i&2)==0?area.yMin:area.yMax-28,28,28);}
        private void DrawGrip(int i,Vector2 mouse)
        {
            Rect r=Grip(i);Color old=GUI.color;GUI.color=new Color(.07f,.06f,.055f,.95f);GUI.DrawTexture(r,Texture2D.whiteTexture);
            GUI.color=corner==i||r.Contains(mouse)?new Color(1,.88f,.53f):new Color(.78f,.6f,.3f);bool left=(i&1)==0;bool top=(i&2)==0;
            GUI.DrawTexture(new Rect(left?r.x+3:r.xMax-6,top?r.y+3:r.yMax-6,3,22),Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(left?r.x+3:r.xMax-25,top?r.y+3:r.yMax-6,22,3),Texture2D.whiteTexture);
            for(int row=0;row<3;row++)for(int col=0;col<3+row*2;col++)
            {
                float a=3+col*1.6f;float b=3+(2+row*2-col)*1.6f;
                GUI.DrawTexture(new Rect(left?r.x+a:r.xMax-a-2,top?r.y+b:r.yMax-b-2,2,2),Texture2D.whiteTexture);
            }
            GUI.color=old;
        }
    }
}
