/*
 * Detects whether the process runs without graphics, caching the answer on first read; offline
 * tool mode forces the answer to yes.
 */
namespace PassiveTree;

/// <summary>
/// Whether the build is running in its batch server (headless) variant.
/// </summary>
public static class Env
{
	/// <summary>Set by <see cref="UseOfflineToolMode"/>.</summary>
	internal static bool OfflineTool { get; private set; }

	/// <summary>
	/// Offline tool mode. Also forces <see cref="Headless"/> on.
	/// </summary>
	public static void UseOfflineToolMode()
	{
		OfflineTool = true;
		headless = 1;   // -tool is always an offline server's process
	}

	/// <summary>
	/// Whether this process is a batch server: no graphics device, or Unity's
	/// batch mode.
	/// </summary>
	public static bool Headless
	{
		get
		{
			// The probe runs once: either no graphics device or Unity batch mode counts as
			// headless.
			if (headless < 0)
			{
				headless = UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
					|| UnityEngine.Application.isBatchMode ? 1 : 0;
			}
			return headless == 1;
		}
	}
	/// <summary>
	/// -1 means not yet probed; 1 and 0 are cached answers, and UseOfflineToolMode can set 1 at any
	/// time.
	/// </summary>
	private static int headless = -1;
}
