/*
 * Overlays the stock health bar with its own layer. Sync is called with the stock bar's rect and
 * text, and rebuilds the layer whenever the stock bar's parent changes. It copies the bar's
 * placement, eases the shown fill toward the new share, and drives the mantle, a second mantle for
 * health above full, the feathers, a copy of the health digits and an outlined number. Hit only
 * records damage, and the next Sync turns it into feathers shed between the old and new fill. All
 * state lives in static fields, so there is one layer at a time, and Hide and Build reset the fill
 * state.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI;

public static class RavensVeilBar
{
	/// <summary>
	/// Root of the layer; every other object here is its child and goes with it when Build runs
	/// again.
	/// </summary>
	private static RectTransform root;

	private static RavenVeilMantle mantle, overMantle;
	private static RavenVeilFeathers feathers;
	private static TMP_Text number, health;
	private static Material healthFrom;
	private static Material digits;

	/// <summary>
	/// Share of the bar currently drawn; it trails target upward and snaps to it downward.
	/// </summary>
	private static float held;
	private static float target;
	/// <summary>
	/// Summed shares from Hit, capped at 1, and cleared by every Sync, by Hide and by Build.
	/// </summary>
	private static float pendingLoss;  // felt since the last frame
	private static bool pendingHit;
	/// <summary>
	/// Last integer written to the number, so its text is rebuilt only when the value changes; -1
	/// forces the first write.
	/// </summary>
	private static int numberShown = -1;

	internal static readonly Color OutlineInk = new Color32(0x04, 0x06, 0x0C, 0xFF);
	internal static readonly Color Silver     = new Color32(0xC2, 0xCD, 0xDE, 0xFF);
	internal static readonly Color Dim        = new Color(0.50f, 0.53f, 0.60f, 0.8f);

	public static bool Alive => root != null && mantle != null && feathers != null;
	public static bool Motion => Plugin.VeilMotion == null || Plugin.VeilMotion.Value;
	internal const float OutlineWidth = 0.36f;

	/// <summary>Copies the stock bar's rect so the layer sits and faces where the stock bar does,
	/// then updates the mantle, the feathers, the health digits and the number.</summary>
	public static void Sync(RectTransform src, float fullWidth, float stock, float amount, TMP_Text like, bool show)
	{
		if (src == null || src.parent == null) return;

		// Runs Build on first use and again whenever the stock bar sits under a different parent.
		if (root == null || root.parent != src.parent) Build(src.parent, like);
		if (root == null) return;

		root.anchorMin = src.anchorMin;
		root.anchorMax = src.anchorMax;
		root.pivot = src.pivot;
		root.anchoredPosition = src.anchoredPosition;
		root.sizeDelta = src.sizeDelta;
		root.localRotation = src.localRotation;
		root.localScale = src.localScale;
		// Width comes from the caller's full width rather than the copied size, and is at least 1
		// unit.
		root.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(1f, fullWidth));
		// Staying the parent's last child keeps the layer drawn over the stock bar.
		if (root.GetSiblingIndex() != root.parent.childCount - 1) root.SetAsLastSibling();
		root.gameObject.SetActive(true);

		bool motion = Motion;
		target = show ? Mathf.Clamp01(stock) : 0f;
		float before = held;
		// A drop shows at once, while a rise moves at max(0.6, 6 × remaining gap) per second.
		// Example: held 0.2, target 0.8 and a 0.016 s frame move it by 3.6 × 0.016 = 0.0576, to
		// 0.2576.
		float spent = target <= held ? target : Mathf.MoveTowards(held, target, Mathf.Max(0.6f, (target - held) * 6f) * Time.unscaledDeltaTime);

		// If the fill already dropped, the loss runs from held to the new fill; otherwise it runs
		// from held to held minus the summed hits, so a hit reported before health falls still
		// sheds feathers. Pending hits are cleared even with motion off.
		if (pendingHit && motion)
			feathers.Shed(held, spent < held ? spent : Mathf.Max(0f, held - pendingLoss));
		pendingHit = false;
		pendingLoss = 0f;
		held = spent;

		// Visibly rising and not yet full; this gates both the growing feathers and the rustle
		// sound.
		bool growing = show && spent > before + 1e-5f && spent < 1f;
		mantle.Fill = spent;
		mantle.enabled = show && spent > 0f;
		feathers.Fill = spent;
		feathers.Growing = growing;
		// Turning motion off drops any feathers in flight at once.
		if (!motion && feathers.enabled) feathers.ClearFlight();
		feathers.enabled = motion;

		// Rustles at most once per 0.25 s of unscaled time while the fill rises.
		if (growing && motion && Time.unscaledTime - rustleAt > 0.25f && Player.m_localPlayer != null)
		{
			rustleAt = Time.unscaledTime;
			PassiveTree.Ravens.RavenLooks.Sound(
				PassiveTree.Ravens.RavenLooks.Voices.Rustle,
				Player.m_localPlayer.GetCenterPoint(), 0.3f, 1.25f, true);
		}

		// Above full, the extra mantle shows the fractional part: 1.3 gives 0.3, and a whole value
		// such as 2.0 gives 1 rather than 0.
		float over = show && stock > 1f ? Mathf.Clamp01(stock - Mathf.Floor(stock)) : 0f;
		if (show && stock > 1f && over < 0.001f) over = 1f;
		overMantle.Fill = over;
		overMantle.enabled = over > 0f;

		if (health != null)
		{
			// The digit copy shows only while the stock text is active and some fill is drawn.
			bool twin = show && like != null && like.isActiveAndEnabled && spent > 0f;
			if (health.enabled != twin) health.enabled = twin;
			if (twin)
			{
				if (health.text != like.text) health.text = like.text;
				// The material is reassigned only when the stock text's material changes, which
				// healthFrom tracks.
				if (healthFrom != like.fontSharedMaterial)
				{
					healthFrom = like.fontSharedMaterial;
					health.fontSharedMaterial = healthFrom;
				}
				health.color = like.color;
				health.fontSize = like.fontSize;
				var r = (RectTransform)health.transform;
				var f = like.rectTransform;
				r.sizeDelta = f.rect.size;
				r.pivot = f.pivot;
				health.transform.position = like.transform.position;
				health.transform.rotation = like.transform.rotation;
				// Scale is the ratio of world scales, so the copy matches the stock text's size
				// even though root carries the bar's own scale.
				health.transform.localScale = Vector3.one * (f.lossyScale.x / Mathf.Max(0.0001f, root.lossyScale.x));
				r.SetAsLastSibling();
			}
		}

		if (number != null)
		{
			if (number.enabled != show) number.enabled = show;
			if (show)
			{
				// Rounded up: 12.2 shows 13, and anything at or below zero shows 0.
				float ceil = Mathf.CeilToInt(Mathf.Max(0f, amount));
				if ((int)ceil != numberShown)
				{
					numberShown = (int)ceil;
					number.text = ((int)ceil).ToString();
				}
				// Dimmed once the amount is 0.01 or less.
				number.color = amount > 0.01f ? Silver : Dim;

				// Below the bar, centred under the filled share.
				var rc = root.rect;
				var trans = (RectTransform)number.transform;
				// Centred under half the filled share, kept within 6 % to 94 % of the width: stock
				// 0.5 puts it at 25 %, and an empty bar at 6 %.
				float x = rc.xMin + rc.width * Mathf.Clamp(Mathf.Min(1f, stock) * 0.5f, 0.06f, 0.94f);
				// Sits below the bottom edge by max(10, 0.42 × height) + 4.
				trans.localPosition = new Vector3(x, rc.yMin - Mathf.Max(10f, rc.height * 0.42f) - 4f, 0f);
				number.transform.rotation = Quaternion.identity;
				trans.SetAsLastSibling();
			}
		}
	}

	public static void Hide()
	{
		// Flight is cleared only when the layer was showing; the fill state is reset on every
		// call.
		if (root != null && root.gameObject.activeSelf)
		{
			root.gameObject.SetActive(false);
			feathers.ClearFlight();
		}
		target = held = pendingLoss = 0f;
		pendingHit = false;
	}

	/// <summary>A vital hit is felt in the next frame. Every one adds to what the flight will show.</summary>
	public static void Hit(float share, bool broke)
	{
		// Hits before the first layer exists are dropped.
		if (!Alive) return;
		pendingHit = true;
		// Several hits in one frame add up, with each share and the sum kept within 0 to 1.
		pendingLoss = Mathf.Clamp01(pendingLoss + Mathf.Clamp01(share));
	}

	public static void Gained(float amount) { }

	/// <summary>
	/// Diagnostic line giving the layer's size and fill, and whether both art textures loaded.
	/// </summary>
	public static string State()
	{
		return Alive
			? $"[Raven's Veil] bar {root.rect.width:0}x{root.rect.height:0}, shown {held:0.00} of {target:0.00}, art {(mantle.HasArt && feathers.HasArt ? "loaded" : "MISSING")}, over {overMantle.Fill:0.00} (on {overMantle.isActiveAndEnabled})"
			: $"[Raven's Veil] no layer";
	}

	private static float rustleAt;

	/// <summary>
	/// Replaces any previous layer and resets the shared fill state, so a rebuild starts from an
	/// empty bar. Children are created in draw order: mantle, over-mantle, feathers, then the two
	/// texts on top.
	/// </summary>
	private static void Build(Transform parent, TMP_Text like)
	{
		if (root != null) UnityEngine.Object.Destroy(root.gameObject);
		pendingLoss = target = held = 0f;
		pendingHit = false;
		numberShown = -1;
		healthFrom = null;

		var go = new GameObject("PT_RavensVeil", typeof(RectTransform));

		// Parents to root, so it is only called after root is assigned below.
		TMP_Text Text(string name)
		{
			var obj = new GameObject(name, typeof(RectTransform));
			obj.transform.SetParent(root, false);
			obj.layer = go.layer;
			var text = UiKit.TextOn(obj, like != null && like.font != null ? like.font : UiKit.Font(false));
			text.raycastTarget = false;
			text.enableWordWrapping = false;
			return text;
		}

		// root must be set before Layer and Text run, since both parent to it.
		root = (RectTransform)go.transform;
		root.SetParent(parent, false);
		go.layer = parent.gameObject.layer;

		mantle = Layer<RavenVeilMantle>("Mantle");
		overMantle = Layer<RavenVeilMantle>("OverMantle");
		feathers = Layer<RavenVeilFeathers>("Feathers");

		// A copy of the stock health digits, drawn above the art layers.
		health = Text("HealthTwin");
		if (like != null)
		{
			health.fontStyle = like.fontStyle;
			health.alignment = like.alignment;
		}
		health.enabled = false;

		number = Text("Number");
		number.fontSize = like != null ? like.fontSize : 16f;
		number.fontStyle = FontStyles.Bold;
		number.alignment = TextAlignmentOptions.Center;
		OuterOutline(number, number.font != null ? number.font.material : null);
		// With pivot and anchors centred, the position Sync sets in root's rect coordinates is the
		// number's centre.
		number.rectTransform.pivot = number.rectTransform.anchorMax = number.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
		number.rectTransform.sizeDelta = new Vector2(80f, 28f);
	}

	/// <summary>Every glyph outlined in black on a copy of the font material. An existing wider
	/// outline is kept.</summary>
	private static void OuterOutline(TMP_Text t, Material from)
	{
		if (t == null) return;
		try
		{
			// Works on a new material, so the shared font material is not changed.
			var m = new Material(from != null ? from : t.fontSharedMaterial) { name = "PT_RavensVeil_Digits" };
			if (digits != null) UnityEngine.Object.Destroy(digits);
			digits = m;
			float keep = m.HasProperty("_OutlineWidth") ? m.GetFloat("_OutlineWidth") : 0f;
			float face = m.HasProperty("_FaceDilate") ? m.GetFloat("_FaceDilate") : 0f;
			float width = Mathf.Max(OutlineWidth, keep);
			m.SetFloat("_OutlineWidth", width);
			m.SetColor("_OutlineColor", OutlineInk);
			// Width is 0.36, or any wider existing outline; the face dilate grows by half the
			// added width and is at least half the width. With no outline and no dilate: width
			// 0.36, dilate 0.18.
			m.SetFloat("_FaceDilate", Mathf.Max(face + (width - keep) * 0.5f, width * 0.5f));
			m.EnableKeyword("OUTLINE_ON");
			t.fontSharedMaterial = m;
			t.UpdateMeshPadding();
		}
		catch (Exception e)
		{
			// A failure only logs, and the number keeps the material it had.
			Plugin.Log?.LogWarning("[Raven's Veil] digits outline: " + e.Message);
		}
	}

	/// <summary>
	/// Diagnostic text for both digit materials: "-" when there is no material, and -1 for a
	/// missing property.
	/// </summary>
	public static string Digits()
	{
		static string Of(TMP_Text t)
		{
			var m = t != null ? t.fontSharedMaterial : null;
			return m == null ? "-" : $"{m.name} outline {(m.HasProperty("_OutlineWidth") ? m.GetFloat("_OutlineWidth") : -1f):0.00} dilate {(m.HasProperty("_FaceDilate") ? m.GetFloat("_FaceDilate") : -1f):0.00}";
		}
		return "veil number: " + Of(number) + "; health twin: " + Of(health);
	}

	/// <summary>
	/// Creates a full-size, non-raycast child graphic of root.
	/// </summary>
	private static T Layer<T>(string name) where T : UnityEngine.UI.Graphic
	{
		var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(T));
		var r = (RectTransform)go.transform;
		r.SetParent(root, false);
		go.layer = root.gameObject.layer;
		r.anchorMin = Vector2.zero;
		r.anchorMax = Vector2.one;
		r.offsetMin = r.offsetMax = Vector2.zero;
		var g = go.GetComponent<T>();
		g.raycastTarget = false;
		return g;
	}
}
