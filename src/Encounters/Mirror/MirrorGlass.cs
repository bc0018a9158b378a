/*
 * Renders a planar reflection for each enabled pane. A static pre-cull handler reacts only to the
 * main camera, calls MirrorRoom.Prepare once and then lets every registered pane draw. Each pane
 * checks facing, distance and frustum to decide whether it shows, and fades its _Alive value. On
 * scheduled frames it points one shared hidden camera at the mirrored viewpoint, crops the
 * projection to the pane's screen rectangle and renders into its own texture. Global fog, ambient,
 * shadow and LOD settings are overridden for that render and restored afterwards. Static fields
 * are tuning values shared by all panes, and the Probe and shot counters trigger delayed image
 * dumps and log lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace PassiveTree.Encounters.Mirror
{
	/// <summary>
	/// A mirror pane. Before the main camera culls, a second camera renders the world reflected in the
	/// pane's plane into a texture that the pane's material shows. Only the part of the screen the pane
	/// covers is rendered, with thicker, greyer fog, a shorter far plane, lower detail and, unless
	/// enabled, no shadows. Renderers in OnlyInside are switched on for that render only.
	/// </summary>
	public sealed class MirrorGlass : MonoBehaviour
	{
		/// <summary>
		/// Its shared material receives the texture and uniforms; it is hidden during the
		/// reflection render so the pane does not block its own view.
		/// </summary>
		public Renderer Glass;
		/// <summary>
		/// Point on the mirror plane in local space; together with transform.forward it defines the
		/// plane every pane method uses.
		/// </summary>
		public Vector3 LocalCentre;
		/// <summary>
		/// Turned on for every reflection render; outside it they follow ShowInside, and
		/// ForGlassOnly renderers stay off even then.
		/// </summary>
		public readonly List<Renderer> OnlyInside = new List<Renderer>();

		/// <summary>
		/// Texture size as a fraction of the main camera's pixels, at least 64 each way; 1920x1080
		/// at 0.75 gives 1440x810.
		/// </summary>
		public static float Scale = 0.75f;
		/// <summary>
		/// Beyond this the pane counts as not visible; fading starts at 65% of it, 35.75 m with the
		/// value 55.
		/// </summary>
		public static float MaxDistance = 55f;
		/// <summary>
		/// The reflection's far plane is the smaller of this and the main camera's.
		/// </summary>
		public static float FarClip = 45f;
		/// <summary>
		/// Redraw interval in frames, one more past 18 m; above 1 it also widens the screen margin
		/// in ScreenPart.
		/// </summary>
		public static int Every = 2;
		public static float Detail = 0.45f;
		public static float FogMore = 3.5f;
		public static float FogFloor = 0.05f;
		public static float FogGrey = 0.85f;
		public static bool Shadows = false;
		public static bool Oblique = true;
		/// <summary>
		/// 1 forces forward, 2 deferred shading; any other value keeps the path copied from the
		/// main camera.
		/// </summary>
		public static int Path = 0;
		public static readonly Color FarFog = new Color(0.6f, 0.63f, 0.67f);
		/// <summary>
		/// Multiplier applied to the greyed ambient light during the reflection render.
		/// </summary>
		public static float Light = 1.35f;

		// Debug: when counted down to zero, the next reflection is analysed and written to DumpDir.
		public static int Probe;
		/// <summary>
		/// When null or empty, Dump writes nothing and LateUpdate skips the frame capture.
		/// </summary>
		public static string DumpDir;

		/// <summary>
		/// Enabled panes in enable order; First, Nearest, SetLook and Before all read it.
		/// </summary>
		private static readonly List<MirrorGlass> all = new List<MirrorGlass>();
		/// <summary>
		/// Makes sure Before is added to Camera.onPreCull once for all instances.
		/// </summary>
		private static bool hooked;
		/// <summary>
		/// Stops Before from starting again while a draw it started is still running.
		/// </summary>
		private static bool busy;
		/// <summary>
		/// One camera shared by all panes, created on first draw and destroyed when the last pane
		/// is destroyed.
		/// </summary>
		private static Camera eye;
		/// <summary>
		/// Moving average that takes 5% of each new sample; skipped frames pull it toward zero.
		/// </summary>
		private static float costMs;
		private static float costPart;
		/// <summary>
		/// Countdown in LateUpdate calls; each enabled pane decrements it, so with two panes it
		/// runs out twice as fast.
		/// </summary>
		private static int shot;
		private static bool shotWhole;
		private static string shotName = "room";

		/// <summary>
		/// Cleared when the pane is not visible, so the first visible frame after that redraws
		/// regardless of the schedule.
		/// </summary>
		private bool drawn;
		/// <summary>
		/// Last value given to ShowInside; restored on OnlyInside after every render.
		/// </summary>
		private bool inside;
		private Material mat;
		private RenderTexture tex;
		private RenderTextureFormat texFormat;
		/// <summary>
		/// Fade value from 0 to 1, moved by 2.5 per unscaled second, so a full fade takes 0.4 s.
		/// </summary>
		private float alive;

		public static int Count
		{
			get { return all.Count; }
		}

		public static MirrorGlass First
		{
			get { return all.Count <= 0 ? null : all[0]; }
		}

		public static string Cost
		{
			get
			{
				return string.Format("reflection: {0:0.00} ms a frame on the main thread, {1:0}% of the screen drawn, frame {2:0.0} ms",
					costMs, costPart * 100f, Time.smoothDeltaTime * 1000f);
			}
		}

		public Vector3 Normal
		{
			get { return transform.forward; }
		}

		public Vector3 Centre
		{
			get { return transform.TransformPoint(LocalCentre); }
		}

		/// <summary>
		/// Does nothing until OnEnable has found a material.
		/// </summary>
		public void SetInsideLook(bool on)
		{
			if (mat == null)
				return;
			mat.SetFloat("_Mist", on ? 0.18f : 0.55f);
			mat.SetFloat("_Bright", on ? 1.15f : 1.9f);
			mat.SetFloat("_Rim", on ? 2.2f : 0.9f);
			mat.SetFloat("_Sheen", on ? 0.2f : 0.45f);
		}

		/// <summary>
		/// Renderers that ForGlassOnly accepts are switched off even when on is true.
		/// </summary>
		public void ShowInside(bool on)
		{
			inside = on;
			for (int i = 0; i < OnlyInside.Count; i++)
			{
				if (OnlyInside[i] != null)
					OnlyInside[i].enabled = on && !ForGlassOnly(OnlyInside[i]);
			}
		}

		/// <summary>
		/// With shot at 4 the capture happens on the fourth decrement; whole saves the full screen
		/// under name, otherwise only the pane's rectangle as "screen".
		/// </summary>
		public static void ShotSoon(bool whole, string name = "room")
		{
			shot = 4;
			shotWhole = whole;
			shotName = name;
		}

		/// <summary>
		/// Linear scan using Utils.DistanceXZ; destroyed entries compare equal to null and are
		/// skipped, and the result is null if none remain.
		/// </summary>
		public static MirrorGlass Nearest(Vector3 at)
		{
			MirrorGlass best = null;
			float bestDistance = float.MaxValue;
			foreach (MirrorGlass glass in all)
			{
				if (glass == null)
					continue;
				float distance = Utils.DistanceXZ(glass.transform.position, at);
				if (distance < bestDistance)
				{
					bestDistance = distance;
					best = glass;
				}
			}
			return best;
		}

		/// <summary>
		/// Mirrors a point across the pane's plane; with centre at the origin and normal (0,0,1),
		/// (1,2,3) becomes (1,2,-3).
		/// </summary>
		public Vector3 Across(Vector3 p)
		{
			Vector3 normal = Normal;
			return p - 2f * Vector3.Dot(p - Centre, normal) * normal;
		}

		public static void SetLook(string property, float value)
		{
			foreach (MirrorGlass glass in all)
			{
				if (glass.mat != null)
					glass.mat.SetFloat(property, value);
			}
		}

		private static bool ForGlassOnly(Renderer r)
		{
			return r is ParticleSystemRenderer || r.gameObject.name == "PoV_MirrorShroud";
		}

		/// <summary>
		/// The material is taken once here, so a material assigned to Glass later is not picked up
		/// until the next enable.
		/// </summary>
		private void OnEnable()
		{
			all.Add(this);
			if (!hooked)
			{
				Camera.onPreCull += Before;
				hooked = true;
			}
			mat = Glass != null ? Glass.sharedMaterial : null;
		}

		private void OnDisable()
		{
			all.Remove(this);
		}

		/// <summary>
		/// OnDisable has already removed this pane, so the shared camera goes only when no enabled
		/// pane is left.
		/// </summary>
		private void OnDestroy()
		{
			if (tex != null)
			{
				tex.Release();
				Destroy(tex);
				tex = null;
			}
			if (mat != null)
				Destroy(mat);
			if (all.Count == 0 && eye != null)
			{
				Destroy(eye.gameObject);
				eye = null;
			}
		}

		private void LateUpdate()
		{
			if (shot <= 0)
				return;
			shot--;
			if (shot > 0 || string.IsNullOrEmpty(DumpDir))
				return;
			// The main camera renders into a temporary HDR texture, and its target is restored
			// even if Render throws.
			Camera cam = Utils.GetMainCamera();
			if (cam == null)
				return;
			var frame = new RenderTexture(cam.pixelWidth, cam.pixelHeight, 24, RenderTextureFormat.DefaultHDR);
			RenderTexture previous = cam.targetTexture;
			try
			{
				cam.targetTexture = frame;
				cam.Render();
			}
			finally
			{
				cam.targetTexture = previous;
			}
			Dump(frame, shotWhole ? new Rect(0f, 0f, 1f, 1f) : ScreenPart(cam), shotWhole ? shotName : "screen");
			frame.Release();
			Destroy(frame);
			Debug.Log("[Mirror] probe: the game camera's frame written");
		}

		/// <summary>
		/// Runs for every camera's pre-cull; the checks restrict the work to the main camera.
		/// </summary>
		private static void Before(Camera cam)
		{
			if (busy || all.Count == 0 || cam == null || cam != Utils.GetMainCamera())
				return;
			busy = true;
			try
			{
				MirrorRoom.Prepare(cam);
				for (int i = 0; i < all.Count; i++)
					all[i].Draw(cam);
			}
			catch (Exception ex)
			{
				// Any failure is logged and the frame goes on; busy is cleared in finally so later
				// frames still draw.
				LogOnce.Say("[Mirror]", "reflection failed: " + ex, true);
			}
			finally
			{
				busy = false;
			}
		}

		private void Draw(Camera cam)
		{
			if (mat == null || Glass == null)
				return;
			Vector3 normal = Normal;
			Vector3 centre = Centre;
			Vector3 camPos = cam.transform.position;
			float distance = Vector3.Distance(camPos, centre);
			// The camera must be more than 0.05 m on the front side, closer than MaxDistance, and
			// see the pane's bounds in its frustum.
			bool visible = Vector3.Dot(camPos - centre, normal) > 0.05f && distance < MaxDistance
				&& GeometryUtility.TestPlanesAABB(GeometryUtility.CalculateFrustumPlanes(cam), Glass.bounds);

			// Fade the pane out towards the far end of its range.
			float target = visible ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(MaxDistance * 0.65f, MaxDistance, distance)) : 0f;
			// At 45 m with MaxDistance 55, InverseLerp gives about 0.48, SmoothStep gives 0.47, so
			// the target is about 0.53.
			alive = Mathf.MoveTowards(alive, target, Time.unscaledDeltaTime * 2.5f);
			mat.SetFloat("_Alive", alive);
			if (!visible)
			{
				drawn = false;
				return;
			}

			// Redraw only every few frames, less often when far away; panes are staggered by instance.
			int every = Mathf.Max(1, Every + (distance > 18f ? 1 : 0));
			if (drawn && tex != null && (Time.frameCount + GetInstanceID()) % every != 0)
			{
				costMs = Mathf.Lerp(costMs, 0f, 0.05f);
				return;
			}

			int width = Mathf.Max(64, Mathf.RoundToInt(cam.pixelWidth * Scale));
			int height = Mathf.Max(64, Mathf.RoundToInt(cam.pixelHeight * Scale));
			// Half-float only when the camera allows HDR and the format is supported.
			RenderTextureFormat format = cam.allowHDR && SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf)
				? RenderTextureFormat.ARGBHalf
				: RenderTextureFormat.ARGB32;
			// A size or format change replaces the texture and binds the new one to the material.
			if (tex == null || tex.width != width || tex.height != height || texFormat != format)
			{
				texFormat = format;
				if (tex != null)
				{
					tex.Release();
					Destroy(tex);
				}
				tex = new RenderTexture(width, height, 24, format)
				{
					name = "PoV_MirrorReflection",
					hideFlags = HideFlags.DontSave,
					filterMode = FilterMode.Bilinear,
					wrapMode = TextureWrapMode.Clamp
				};
				mat.SetTexture("_ReflectionTex", tex);
			}

			if (eye == null)
			{
				var holder = new GameObject("PoV_MirrorEye") { hideFlags = HideFlags.HideAndDontSave };
				DontDestroyOnLoad(holder);
				eye = holder.AddComponent<Camera>();
				eye.enabled = false;
			}
			// CopyFrom takes the main camera's settings; it is disabled again so it renders only
			// through the Render calls here.
			eye.CopyFrom(cam);
			eye.enabled = false;
			eye.targetTexture = tex;
			// Layer bit 5 is removed from the copied mask.
			eye.cullingMask = cam.cullingMask & ~(1 << 5);
			eye.useOcclusionCulling = false;
			eye.allowMSAA = false;
			eye.depthTextureMode = DepthTextureMode.None;
			eye.farClipPlane = Mathf.Min(cam.farClipPlane, FarClip);
			if (Path == 1)
				eye.renderingPath = RenderingPath.Forward;
			else if (Path == 2)
				eye.renderingPath = RenderingPath.DeferredShading;

			// The plane is moved 0.03 m along the normal to the front side of the pane centre
			// before the reflection matrix is built.
			Matrix4x4 reflection = Reflection(new Vector4(normal.x, normal.y, normal.z, -Vector3.Dot(normal, centre) - 0.03f));
			eye.transform.position = reflection.MultiplyPoint(camPos);
			eye.transform.rotation = Quaternion.LookRotation(reflection.MultiplyVector(cam.transform.forward), reflection.MultiplyVector(cam.transform.up));
			// The view matrix is set explicitly as the main view times the reflection; this flips
			// handedness, which is why culling is inverted below.
			eye.worldToCameraMatrix = cam.worldToCameraMatrix * reflection;
			// The oblique near plane lies on the glass, so nothing behind it is drawn.
			Matrix4x4 projection = Oblique
				? cam.CalculateObliqueMatrix(CameraPlane(eye.worldToCameraMatrix, centre + normal * 0.03f, normal))
				: cam.projectionMatrix;

			Rect part = ScreenPart(cam);
			// If the pane covers almost none of the screen, nothing is rendered and the old
			// texture stays.
			if (part.width < 0.002f || part.height < 0.002f)
				return;
			// Stretch the projection so that only the covered part of the screen is rendered.
			float offsetX = part.x * 2f + part.width - 1f;
			// For x 0.25 and width 0.5: offsetX is 0, m00 is 2, so clip x -0.5..0.5 maps onto
			// -1..1.
			float offsetY = part.y * 2f + part.height - 1f;
			Matrix4x4 crop = Matrix4x4.identity;
			crop.m00 = 1f / part.width;
			crop.m03 = -offsetX / part.width;
			crop.m11 = 1f / part.height;
			crop.m13 = -offsetY / part.height;
			eye.rect = part;
			eye.projectionMatrix = crop * projection;

			// Global render and quality settings are saved here so the finally block can restore
			// them even if a render throws.
			bool fog = RenderSettings.fog;
			Color fogColor = RenderSettings.fogColor;
			float fogDensity = RenderSettings.fogDensity;
			Color ambient = RenderSettings.ambientLight;
			float shadowDistance = QualitySettings.shadowDistance;
			float lodBias = QualitySettings.lodBias;
			bool invert = GL.invertCulling;
			try
			{
				RenderSettings.fog = true;
				RenderSettings.fogDensity = Mathf.Max(fogDensity * FogMore, FogFloor);
				// Blends toward FarFog scaled by the scene fog's grey level, clamped to 0.4..1.1,
				// by FogGrey.
				RenderSettings.fogColor = Color.Lerp(fogColor, FarFog * Mathf.Clamp(Grey(fogColor) * 1.6f, 0.4f, 1.1f), FogGrey);
				RenderSettings.ambientLight = Color.Lerp(ambient, Color.white * Grey(ambient), FogGrey) * Light;
				eye.backgroundColor = RenderSettings.fogColor;
				if (!Shadows)
					QualitySettings.shadowDistance = 0f;
				QualitySettings.lodBias = lodBias * Detail;
				Glass.enabled = false;
				for (int i = 0; i < OnlyInside.Count; i++)
				{
					if (OnlyInside[i] != null)
						OnlyInside[i].enabled = true;
				}
				// The reflection flips winding, so culling is inverted unless MirrorRoom.Flipped
				// is set.
				GL.invertCulling = MirrorRoom.Flipped ? invert : !invert;
				Stopwatch watch = Stopwatch.StartNew();
				eye.Render();

				// Probe only counts down on frames this pane actually renders; on reaching zero,
				// shot is set to 6 so a screen capture follows.
				if (Probe > 0 && --Probe == 0)
				{
					shot = 6;
					float[] reflected = Grid(tex, part);
					Dump(tex, part, "reflected");
					Matrix4x4 mirrored = eye.worldToCameraMatrix;
					float eyeDet = mirrored.determinant;
					float camDet = cam.worldToCameraMatrix.determinant;

					// The same view without the reflection, for comparison.
					eye.worldToCameraMatrix = cam.worldToCameraMatrix;
					GL.invertCulling = invert;
					eye.Render();
					float[] straight = Grid(tex, part);
					Dump(tex, part, "straight");

					// The reflection once more, to see how much two identical renders differ.
					eye.worldToCameraMatrix = mirrored;
					GL.invertCulling = !invert;
					eye.Render();
					float[] again = Grid(tex, part);

					float differ = 0f;
					float repeat = 0f;
					var reflectedText = new StringBuilder();
					var straightText = new StringBuilder();
					for (int i = 0; i < reflected.Length; i++)
					{
						differ += Mathf.Abs(reflected[i] - straight[i]);
						repeat += Mathf.Abs(reflected[i] - again[i]);
						string gap = i % 8 == 7 ? " | " : " ";
						reflectedText.Append(reflected[i].ToString("0.00")).Append(gap);
						straightText.Append(straight[i].ToString("0.00")).Append(gap);
					}

					Player player = Player.m_localPlayer;
					if (player != null)
					{
						// Find the player's image by rendering once without the player's renderers.
						var hidden = new List<Renderer>();
						foreach (Renderer r in player.GetComponentsInChildren<Renderer>())
						{
							if (r.enabled)
							{
								r.enabled = false;
								hidden.Add(r);
							}
						}
						int cols, rows;
						Color[] withBody = Pixels(tex, part, out cols, out rows);
						eye.Render();
						Color[] withoutBody = Pixels(tex, part, out cols, out rows);
						foreach (Renderer r in hidden)
							r.enabled = true;
						// Renders again with the player visible, so the texture holds the normal
						// reflection.
						eye.Render();

						int found = 0;
						float sumX = 0f;
						float sumY = 0f;
						float lowY = 1f;
						float highY = 0f;
						for (int i = 0; i < withBody.Length; i++)
						{
							Color delta = withBody[i] - withoutBody[i];
							if (Mathf.Abs(delta.r) + Mathf.Abs(delta.g) + Mathf.Abs(delta.b) <= 0.01f)
								continue;
							// Viewport position of the cell centre; rows come bottom-up as
							// ReadPixels stores them.
							float vx = part.x + (i % cols + 0.5f) / cols * part.width;
							float vy = part.y + (i / cols + 0.5f) / rows * part.height;
							found++;
							sumX += vx;
							sumY += vy;
							lowY = Mathf.Min(lowY, vy);
							highY = Mathf.Max(highY, vy);
						}
						string image = found == 0
							? "none"
							: string.Format("{0} pixels around {1:0.00},{2:0.00}, height {3:0.00}..{4:0.00}", found, sumX / found, sumY / found, lowY, highY);

						Vector3 feet = player.transform.position;
						// The head is taken as 1.8 m above the player's position.
						Vector3 head = feet + Vector3.up * 1.8f;
						Vector3 imageFeet = cam.WorldToViewportPoint(Across(feet));
						Vector3 imageHead = cam.WorldToViewportPoint(Across(head));
						Vector3 bodyFeet = cam.WorldToViewportPoint(feet);
						Vector3 bodyHead = cam.WorldToViewportPoint(head);
						Debug.Log(string.Format("[Mirror] probe player: image found in cells [{0}]; expected from feet {1:0.00},{2:0.00} to head {3:0.00},{4:0.00}; the real body on screen from {5:0.00},{6:0.00} to {7:0.00},{8:0.00}; fog {9:0.000}",
							image, imageFeet.x, imageFeet.y, imageHead.x, imageHead.y, bodyFeet.x, bodyFeet.y, bodyHead.x, bodyHead.y, RenderSettings.fogDensity));
					}

					Vector3 probePoint = player != null ? player.transform.position + Vector3.up * 1.2f : centre;
					Vector3 probeImage = cam.WorldToViewportPoint(Across(probePoint));
					Debug.Log(string.Format("[Mirror] probe: reflected vs straight-through differ {0:0.000} a cell (same render twice {1:0.000}); view det eye {2:0.00} cam {3:0.00}; part {4}; camera {5:0.0} m in front, player {6:0.0} m in front; player's image at viewport {7:0.00},{8:0.00}; path {9}; tex {10}x{11}\n[Mirror] probe reflected: {12}\n[Mirror] probe straight:  {13}",
						differ / reflected.Length, repeat / reflected.Length, eyeDet, camDet, part,
						Vector3.Dot(camPos - centre, normal), Vector3.Dot(probePoint - centre, normal),
						probeImage.x, probeImage.y, eye.actualRenderingPath, tex.width, tex.height, reflectedText, straightText));
				}

				drawn = true;
				// Passes the main camera's view-projection matrix to the material.
				mat.SetMatrix("_ReflVP", cam.projectionMatrix * cam.worldToCameraMatrix);
				// The stopwatch also covers any probe work, so probe frames raise the average.
				costMs = Mathf.Lerp(costMs, (float)watch.Elapsed.TotalMilliseconds, 0.05f);
				costPart = part.width * part.height;
			}
			finally
			{
				GL.invertCulling = invert;
				// OnlyInside returns to the state set by ShowInside rather than to what it was
				// before the render.
				for (int i = 0; i < OnlyInside.Count; i++)
				{
					if (OnlyInside[i] != null)
						OnlyInside[i].enabled = inside && !ForGlassOnly(OnlyInside[i]);
				}
				Glass.enabled = true;
				QualitySettings.shadowDistance = shadowDistance;
				QualitySettings.lodBias = lodBias;
				RenderSettings.fog = fog;
				RenderSettings.fogColor = fogColor;
				RenderSettings.fogDensity = fogDensity;
				RenderSettings.ambientLight = ambient;
			}
		}

		// The viewport rectangle the glass covers, with a margin; the whole screen if a corner is behind the camera.
		private Rect ScreenPart(Camera cam)
		{
			Bounds bounds = Glass.bounds;
			Vector3 min = bounds.min;
			Vector3 max = bounds.max;
			float left = 1f;
			float bottom = 1f;
			float right = 0f;
			float top = 0f;
			for (int i = 0; i < 8; i++)
			{
				Vector3 corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
				Vector3 view = cam.WorldToViewportPoint(corner);
				if (view.z <= 0.05f)
					return new Rect(0f, 0f, 1f, 1f);
				left = Mathf.Min(left, view.x);
				bottom = Mathf.Min(bottom, view.y);
				right = Mathf.Max(right, view.x);
				top = Mathf.Max(top, view.y);
			}
			float margin = Every > 1 ? 0.08f : 0.03f;
			left = Mathf.Clamp01(left - margin);
			bottom = Mathf.Clamp01(bottom - margin);
			right = Mathf.Clamp01(right + margin);
			top = Mathf.Clamp01(top + margin);
			return new Rect(left, bottom, Mathf.Max(0f, right - left), Mathf.Max(0f, top - bottom));
		}

		/// <summary>
		/// Rec. 601 luma weights.
		/// </summary>
		private static float Grey(Color c)
		{
			return c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;
		}

		// A plane given in world space, expressed in camera space.
		private static Vector4 CameraPlane(Matrix4x4 worldToCamera, Vector3 point, Vector3 normal)
		{
			Vector3 p = worldToCamera.MultiplyPoint(point);
			Vector3 n = worldToCamera.MultiplyVector(normal).normalized;
			return new Vector4(n.x, n.y, n.z, -Vector3.Dot(p, n));
		}

		// Reflection across the plane (x, y, z) . v + w = 0.
		private static Matrix4x4 Reflection(Vector4 p)
		{
			Matrix4x4 m = Matrix4x4.identity;
			m.m00 = 1f - 2f * p.x * p.x;
			m.m01 = -2f * p.x * p.y;
			m.m02 = -2f * p.x * p.z;
			m.m03 = -2f * p.w * p.x;
			m.m10 = -2f * p.y * p.x;
			m.m11 = 1f - 2f * p.y * p.y;
			m.m12 = -2f * p.y * p.z;
			m.m13 = -2f * p.w * p.y;
			m.m20 = -2f * p.z * p.x;
			m.m21 = -2f * p.z * p.y;
			m.m22 = 1f - 2f * p.z * p.z;
			m.m23 = -2f * p.w * p.z;
			return m;
		}

		/// <summary>
		/// Reads from the active render texture, which is restored afterwards; the size is 2 pixels
		/// smaller than the part but at least 8, and pixels come row by row from the bottom.
		/// </summary>
		private static Color[] Pixels(RenderTexture rt, Rect part, out int width, out int height)
		{
			RenderTexture previous = RenderTexture.active;
			RenderTexture.active = rt;
			int x = Mathf.RoundToInt(part.x * rt.width);
			int y = Mathf.RoundToInt(part.y * rt.height);
			width = Mathf.Max(8, Mathf.RoundToInt(part.width * rt.width) - 2);
			height = Mathf.Max(8, Mathf.RoundToInt(part.height * rt.height) - 2);
			var copy = new Texture2D(width, height, TextureFormat.RGBAFloat, false);
			copy.ReadPixels(new Rect(x, y, width, height), 0, 0);
			copy.Apply();
			RenderTexture.active = previous;
			Color[] pixels = copy.GetPixels();
			Destroy(copy);
			return pixels;
		}

		// Brightness sampled on an 8 x 8 grid over the given part of the texture.
		private static float[] Grid(RenderTexture rt, Rect part)
		{
			RenderTexture previous = RenderTexture.active;
			RenderTexture.active = rt;
			int x = Mathf.RoundToInt(part.x * rt.width);
			int y = Mathf.RoundToInt(part.y * rt.height);
			int width = Mathf.Max(8, Mathf.RoundToInt(part.width * rt.width) - 2);
			int height = Mathf.Max(8, Mathf.RoundToInt(part.height * rt.height) - 2);
			var copy = new Texture2D(width, height, TextureFormat.RGBAFloat, false);
			copy.ReadPixels(new Rect(x, y, width, height), 0, 0);
			copy.Apply();
			RenderTexture.active = previous;
			float[] grid = new float[64];
			for (int row = 0; row < 8; row++)
			{
				for (int col = 0; col < 8; col++)
				{
					Color c = copy.GetPixel((int)((col + 0.5f) * width / 8f), (int)((row + 0.5f) * height / 8f));
					grid[row * 8 + col] = c.r * 0.3f + c.g * 0.6f + c.b * 0.1f;
				}
			}
			Destroy(copy);
			return grid;
		}

		// Writes the given part of the texture to DumpDir as a 24-bit BMP, normalised to its brightest sample.
		private static void Dump(RenderTexture rt, Rect part, string name)
		{
			if (string.IsNullOrEmpty(DumpDir))
				return;
			int width, height;
			Color[] pixels = Pixels(rt, part, out width, out height);
			float peak = 0.01f;
			// Only every 7th pixel is checked for the peak, starting from 0.01, so an all-black
			// image does not divide by zero.
			for (int i = 0; i < pixels.Length; i += 7)
				peak = Mathf.Max(peak, Mathf.Max(pixels[i].r, Mathf.Max(pixels[i].g, pixels[i].b)));

			// Rows are padded to a multiple of 4 bytes: width 101 gives 303 bytes, padded to 304.
			int stride = (width * 3 + 3) & ~3;
			byte[] bmp = new byte[54 + stride * height];
			bmp[0] = (byte)'B';
			bmp[1] = (byte)'M';
			BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
			// The pixel data starts after the 54-byte header, which is the 14-byte file header
			// followed by the 40-byte info header.
			bmp[10] = 54;
			bmp[14] = 40;
			BitConverter.GetBytes(width).CopyTo(bmp, 18);
			// A positive height means rows are stored bottom-up, which matches the order from
			// ReadPixels.
			BitConverter.GetBytes(height).CopyTo(bmp, 22);
			bmp[26] = 1;
			bmp[28] = 24;
			for (int row = 0; row < height; row++)
			{
				for (int col = 0; col < width; col++)
				{
					Color c = pixels[row * width + col];
					int at = 54 + row * stride + col * 3;
					// BMP stores pixels in blue, green, red order.
					bmp[at] = (byte)(255f * Mathf.Pow(Mathf.Clamp01(c.b / peak), 0.45f));
					bmp[at + 1] = (byte)(255f * Mathf.Pow(Mathf.Clamp01(c.g / peak), 0.45f));
					bmp[at + 2] = (byte)(255f * Mathf.Pow(Mathf.Clamp01(c.r / peak), 0.45f));
				}
			}
			File.WriteAllBytes(System.IO.Path.Combine(DumpDir, name + ".bmp"), bmp);
		}
	}
}
