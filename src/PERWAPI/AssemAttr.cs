/*
 * Named assembly flag values for JIT compile tracking and optimizer control.
 */
namespace PERWAPI
{
	/// <summary>
	/// Assembly flags.
	/// </summary>
	public enum AssemAttr : int
	{
		EnableJITCompileTracking = 32768,
		DisableJITCompileOptimizer = 16384,
	}
}
