/*
 * Writes backup progress to the console under a lock, so reports from several threads do not
 * interleave. A new message starts a new line. A repeated message only updates its percent: on a
 * terminal it is redrawn in place, and when output is redirected it is appended at 25% steps.
 */
using GarraLor.Backup.Core;

/// <summary>
/// Ispisuje napredak backupa u konzolu: postotak se mijenja u mjestu, a svaka nova faza ide u nov red.
/// </summary>
internal sealed class ConsoleProgress : IProgress<ProgressInfo>
{
	private readonly object _lock = new();
	private string? _lastMessage;
	private int? _lastPercent;

	public void Report(ProgressInfo value)
	{
		lock (_lock)
		{
			if (value.Message == _lastMessage && value.Percent == _lastPercent)
			{
				return;
			}

			bool interactive = !Console.IsOutputRedirected;
			if (value.Message != _lastMessage)
			{
				if (_lastMessage != null)
				{
					Console.WriteLine();
				}

				_lastMessage = value.Message;
				_lastPercent = null;
				Console.Write(value.Message);
				if (!interactive && value.Percent != null)
				{
					Console.Write($" {value.Percent}%");
				}
			}
			else if (value.Percent is { } percent)
			{
				if (interactive)
				{
					// The carriage return redraws the line, and the width-three pad keeps the text
					// the same length, so 100% followed by 5% prints as "  5%" with no leftover
					// digits.
					Console.Write($"\r{value.Message} {percent,3}%");
				}
				else if (percent % 25 == 0 && percent != _lastPercent)
				{
					Console.Write($" {percent}%");
				}
			}

			_lastPercent = value.Percent;
		}
	}
}
