/// <summary>
/// Riječi naredbe (npr. "job run Nightly") i njezine opcije: zastavica kao --all-local,
/// opcija s vrijednošću kao --client-file &lt;json&gt;, koja se smije ponoviti kao --sql &lt;server&gt;.
/// </summary>
internal sealed class CliOptions
{
	private readonly List<string> _words = new();
	private readonly List<(string Name, string? Value)> _options = new();

	public CliOptions(string[] args)
	{
		for (int i = 0; i < args.Length; i++)
		{
			if (!args[i].StartsWith("--", StringComparison.Ordinal))
			{
				_words.Add(args[i]);
				continue;
			}

			// The next argument becomes the value unless it starts with "--", so a flag followed
			// by a word swallows it: "--all-local job list" leaves only "list" as a command word.
			string? value = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[i + 1] : null;
			_options.Add((args[i][2..], value));
			if (value != null)
			{
				i++;
			}
		}
	}

	/// <summary>Riječ naredbe na tom mjestu; null ako je nema.</summary>
	public string? Word(int index) => index < _words.Count ? _words[index] : null;

	public bool Has(string name) => _options.Any(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));

	public IReadOnlyList<string> GetAll(string name) => _options
		.Where(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase) && o.Value != null)
		.Select(o => o.Value!)
		.ToList();

	/// <summary>
	/// A repeated option gives its last value; names match ignoring case.
	/// </summary>
	public string? Get(string name) => GetAll(name).LastOrDefault();
}
