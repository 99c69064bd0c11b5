/*
 * Bundles a stream handle, its response stream and the ITSWriter callback so StreamWorkerThread
 * can receive them as its one object argument.
 */
using System.IO;

using TalneNia.Writer;

namespace TalneNia
{
	public class StreamWorkerThreadParams
	{
		public int Handle
		{
			get;
			set;
		}
		public Stream ResponseStream
		{
			get;
			set;
		}
		public ITSWriter Callback
		{
			get;
			set;
		}
		public StreamWorkerThreadParams(int handle, Stream responseStream, ITSWriter callback)
		{
			Handle = handle;
			ResponseStream = responseStream;
			Callback = callback;
		}
	}
}
