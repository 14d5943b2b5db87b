/*
 * Source of the current health report served by the administration endpoint.
 */
namespace IxlaNo.Administration
{
	public interface IMelvitorHealthProvider
	{
		MelvitorHealth GetMelvitorHealth();
	}
}
