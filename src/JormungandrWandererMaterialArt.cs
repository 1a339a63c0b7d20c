using UnityEngine;

namespace JormungandrWorldSerpent {
  /// <summary>
  /// Restyles the Wanderer's two trade materials the way the other Wanderer item art does: new
  /// primitives under attach, on the template's own shader, with the inherited renderers switched
  /// off. The scale fragment (from SerpentScale) becomes a broken dark-teal plate with a glowing
  /// rim vein; the ore lump (from CopperOre) a slate nugget shot with serpent-ore veins.
  /// </summary>
  internal static class JormungandrWandererMaterialArt {
    internal static void Build(ItemDrop item, bool ore) {
      Transform attach=item.transform.Find("attach");if(!attach)return;
      // The originals are captured before any new part is added, so only they are hidden.
      Renderer[] originals=attach.GetComponentsInChildren<Renderer>(true);Shader shader=null;
      foreach(Renderer r in originals)if(r.sharedMaterial&&r.sharedMaterial.shader){shader=r.sharedMaterial.shader;break;}
      // Without a shader on any existing material the item keeps its template look.
      if(!shader)return;
      if(ore)Lump(attach,shader);else Fragment(attach,shader);
      foreach(Renderer r in originals)if(r)r.forceRenderingOff=true;
    }
    static void Fragment(Transform attach, Shader shader) {
      Material plate=Make(shader,"Wanderer scale fragment plate",new Color(.07f,.19f,.21f),.35f,0,.45f);
      Material ridge=Make(shader,"Wanderer scale fragment ridge",new Color(.30f,.45f,.42f),.2f,0,.6f);
      Material vein=Make(shader,"Wanderer scale fragment vein",new Color(.25f,.80f,.90f),0,.45f,.5f);
      Transform shard=Group(attach,"Scale fragment");
      Shape(shard,"Curved plate",PrimitiveType.Sphere,Vector3.zero,new Vector3(.30f,.05f,.24f),plate,new Vector3(0,-12,4));
      Shape(shard,"Broken edge",PrimitiveType.Cube,new Vector3(.11f,.004f,.06f),new Vector3(.10f,.045f,.16f),plate,new Vector3(0,38,3));
      Shape(shard,"Keel ridge",PrimitiveType.Capsule,new Vector3(-.01f,.022f,0),new Vector3(.03f,.12f,.02f),ridge,new Vector3(90,0,-78));
      Shape(shard,"Rim vein",PrimitiveType.Capsule,new Vector3(-.05f,.018f,-.085f),new Vector3(.012f,.09f,.01f),vein,new Vector3(90,0,-64));
    }
    static void Lump(Transform attach, Shader shader) {
      Material slate=Make(shader,"Wanderer ore lump slate",new Color(.17f,.16f,.15f),.05f,0,.85f);
      Material face=Make(shader,"Wanderer ore lump fracture",new Color(.30f,.28f,.26f),.1f,0,.7f);
      Material vein=Make(shader,"Wanderer ore lump serpent vein",new Color(.16f,.62f,.52f),.55f,.3f,.35f);
      // The boss ore textures are used when they are embedded; the plain colours stay otherwise.
      Ore(slate,"slate");Ore(face,"face");Ore(vein,"vein");
      Transform lump=Group(attach,"Ore lump");
      Shape(lump,"Rock body",PrimitiveType.Sphere,Vector3.zero,new Vector3(.22f,.16f,.19f),slate,new Vector3(8,20,-6));
      Shape(lump,"Second knob",PrimitiveType.Sphere,new Vector3(.08f,.02f,.04f),new Vector3(.13f,.11f,.12f),slate,new Vector3(-14,0,22));
      Shape(lump,"Fracture face",PrimitiveType.Cube,new Vector3(-.07f,.03f,-.03f),new Vector3(.09f,.08f,.07f),face,new Vector3(24,35,12));
      // Three veins step across the top: x -.04, .005, .05.
      for(int i=0;i<3;i++)Shape(lump,"Serpent ore vein",PrimitiveType.Cube,new Vector3(-.04f+i*.045f,.065f-i*.01f,.02f*(i-1)),new Vector3(.025f,.05f,.02f),vein,new Vector3(10+i*25,i*40,35-i*30));
    }
    /// <summary>
    /// Sets only properties the shader has. Smoothness is 1 - roughness, and emission is color *
    /// glow when glow is above 0.
    /// </summary>
    static Material Make(Shader shader, string name, Color color, float metallic, float glow, float roughness) {
      Material material=new Material(shader){name=name};
      if(material.HasProperty("_Color"))material.SetColor("_Color",color);
      if(material.HasProperty("_Metallic"))material.SetFloat("_Metallic",metallic);
      if(material.HasProperty("_Glossiness"))material.SetFloat("_Glossiness",1f-roughness);
      if(glow>0f&&material.HasProperty("_EmissionColor")){material.EnableKeyword("_EMISSION");material.SetColor("_EmissionColor",color*glow);}
      return material;
    }
    static void Ore(Material material, string part) {
      Texture2D texture=JormungandrEquipmentArt.Texture("ore_"+part,256);if(!texture||!material.HasProperty("_MainTex"))return;
      material.SetTexture("_MainTex",texture);
    }
    static Transform Group(Transform parent, string name) { GameObject group=new GameObject(name);group.transform.SetParent(parent,false);return group.transform; }
    static void Shape(Transform parent, string name, PrimitiveType kind, Vector3 at, Vector3 scale, Material material, Vector3 rotation) {
      GameObject part=GameObject.CreatePrimitive(kind);part.name=name;
      Collider collider=part.GetComponent<Collider>();if(collider)Object.DestroyImmediate(collider);
      part.transform.SetParent(parent,false);part.transform.localPosition=at;part.transform.localScale=scale;part.transform.localRotation=Quaternion.Euler(rotation);
      part.GetComponent<Renderer>().sharedMaterial=material;
    }
  }
}
