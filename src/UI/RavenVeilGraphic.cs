/*
 * Base for the veil graphics. Each loads its artwork once in Awake under the subclass's ArtKey,
 * falls back to the default texture, maps art points onto the live rect, and marks its mesh dirty
 * every frame so OnPopulateMesh redraws.
 */
using UnityEngine;

namespace PassiveTree.UI;

public abstract class RavenVeilGraphic : UnityEngine.UI.MaskableGraphic
{
	/// <summary>Filled share of the widget, 0 to 1.</summary>
	public float Fill;

	private Texture artwork;

	/// <summary>The loaded artwork, or the default texture when none is loaded.</summary>
	public override Texture mainTexture => artwork != null ? artwork : base.mainTexture;

	protected override void Awake()
	{
		base.Awake();
		raycastTarget = false;
		artwork = UiKit.Zone(ArtKey, false);
	}

	public bool HasArt => artwork != null;

	protected bool Ready => HasArt;
	protected abstract string ArtKey { get; }

	/// <summary>Art points (x across 44, y along 420) mapped onto the live rect. The rect is read on
	/// every call, so the mesh follows it when it is resized.</summary>
	protected Vector2 Position(float x, float y)
	{
		var r = rectTransform.rect;
		// Art y 420 lands on the rect's left end and 0 on its right end; art x -22 lands on the
		// top edge and 22 on the bottom.
		return new Vector2(r.xMin + (1 - y / 420f) * r.width, r.center.y - x * r.height / 44f);
	}

	/// <summary>Rebuilds the mesh every frame so the animated edges move.</summary>
	protected void Update() => SetVerticesDirty();
}
