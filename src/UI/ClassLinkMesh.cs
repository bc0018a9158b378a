/*
 * Draws every link ribbon in one UI graphic: callers fill Items with polylines, bands and colours,
 * and each rebuild clears the mesh and appends the ribbons band by band with the shared material
 * and atlas.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// <summary>UI mesh of the animated link ribbons. Three width bands in ONE mesh / ONE
/// texture / ONE material.</summary>
public class ClassLinkMesh : MaskableGraphic
{
  public ClassLinks.Style Style;
  public Color Lit = Color.white, Dim = Color.gray;

  protected override void Awake()
  {
    base.Awake();
    raycastTarget = false;                 // pure decoration: never intercept panel hovers/clicks
  }

  /// <summary>
  /// ClassLinks keeps one atlas, so meshes with different styles or colours bake it again in turn.
  /// </summary>
  public override Texture mainTexture => ClassLinks.Texture(Style, Lit, Dim);

  public override Material material
  {
    get => ClassLinks.Mat;
    set => base.material = value;
  }

  protected override void OnPopulateMesh(VertexHelper vh)
  {
    vh.Clear();
    for (int b = 0; b < 3; b++)       // bands in order, so the widest is drawn last
      foreach (var (p, band, col) in Items)
        if (band == b) ClassLinks.Ribbon(vh, p, band, col);
  }

  public readonly System.Collections.Generic.List<(Vector2[] p, int band, Color col)> Items = new();
}
