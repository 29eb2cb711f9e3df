/*
 * Immutable record of a usage-command submission, holding its outcome and the number of commands
 * skipped locally; only the internal constructor sets these values.
 */
namespace IxveLor.SDK.Telemetry
{
	/// <summary>Результат отправки usage-команд.</summary>
	public sealed class UsageSubmitResult
	{
		private readonly UsageSubmitOutcome outcome;
		private readonly int skippedCommands;
		
		internal UsageSubmitResult(UsageSubmitOutcome outcome, int skippedCommands)
		{
			this.outcome = outcome;
			this.skippedCommands = skippedCommands;
		}
		
		public UsageSubmitOutcome Outcome => outcome;

		/// <summary>Количество команд, которые SDK пропустил локально.</summary>
		public int SkippedCommands => skippedCommands;
	}
}
