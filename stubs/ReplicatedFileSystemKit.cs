// Stand-in for TELTATRO.ReplicatedFileSystemKit, the host's replicated file system, not the real
// kit: a plain holder of the root it is created for.
using TELTATRO.CoreKit;

namespace TELTATRO.ReplicatedFileSystemKit
{
	public class RfsFileSystem
	{
		public IUrl Root { get; private set; }

		public static RfsFileSystem Create(IUrl root) => new RfsFileSystem { Root = root };
	}
}
