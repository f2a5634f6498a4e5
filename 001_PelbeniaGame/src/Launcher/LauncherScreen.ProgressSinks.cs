using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Pelbenia.Core.Install;
using Pelbenia.Core.Mods.Recommended;
using Godot;

namespace Pelbenia.Game.Launcher;

public sealed partial class LauncherScreen : Control
{
	// Hands the newest verify progress to the screen, once per new report.
	private sealed partial class ProgressSink : IProgress<VerifyProgress>
	{
		private readonly object _gate = new();
		private VerifyProgress _latest;
		private long _version;

		public void Report(VerifyProgress value)
		{
			lock (_gate)
			{
				_latest = value;
				_version++;
			}
		}

		public bool TryTake(ref long seen, out VerifyProgress value)
		{
			lock (_gate)
			{
				// value is copied out even when nothing is new, so callers must check the return
				// before using it.
				value = _latest;
				// Comparing versions rather than values means an identical report sent twice still
				// counts as new.
				if (_version == seen)
					return false;
				// The caller keeps its own counter, so each reader sees a report once.
				seen = _version;
				return true;
			}
		}
	}

	// Passes each recommended-mod progress report straight on.
	private sealed class LatestProgress : IProgress<RecommendedModProgress>
	{
		private readonly Action<RecommendedModProgress> _report;

		public LatestProgress(Action<RecommendedModProgress> report)
		{
			_report = report;
		}

		public void Report(RecommendedModProgress value)
		{
			_report(value);
		}
	}

	// Refuses every request, so a check run never downloads.
	private sealed class OfflineHandler : HttpMessageHandler
	{
		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			throw new HttpRequestException("check runs don't download (pass --network to allow it)");
		}
	}

	private readonly record struct SteamWrite(SteamLaunchOptions.Result Result, string? Error);

	// Stores the latest download progress on the screen under its lock.
	private sealed class DownloadSink : IProgress<(long, long)>
	{
		private readonly LauncherScreen _owner;

		public DownloadSink(LauncherScreen owner)
		{
			_owner = owner;
		}

		public void Report((long, long) value)
		{
			// Locking on the screen's gate keeps the pair and its version consistent for the
			// reader.
			lock (_owner._downloadGate)
			{
				_owner._download = value;
				// Bumped on every report so the screen can tell a fresh value from one it has
				// shown.
				_owner._downloadVersion++;
			}
		}
	}
}
