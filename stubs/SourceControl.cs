// Stand-in for TELTATRO.CommonInterfacesKit.SourceControl, not the real kit: the source control
// interface that the host hands in through the settings.
using TELTATRO.CoreKit;

namespace TELTATRO.CommonInterfacesKit.SourceControl
{
	public interface ISourceControlProvider
	{
		void CheckOut(UrlList files);
	}
}
