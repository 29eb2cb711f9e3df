/*
 * Mutable result of an update check, normally built through the NoUpdate and Available factories.
 * The overloads that omit completeness default it to CompleteAllComponents. NoUpdate leaves
 * version, publish date, changelog and the required flag at their default values.
 */
using System;
using IxveLor.Contracts.Licensing;

namespace IxveLor.SDK
{
	/// <summary>Результат проверки обновлений.</summary>
	public class UpdateCheckResult
	{
		private bool hasUpdate;
		private UpdateCheckCompleteness completeness;
		private string availableVersion;
		private DateTime? publishedAt;
		private string changelog;
		/// <summary>
		/// None of the factories set this, so it stays null unless a caller assigns it.
		/// </summary>
		private string downloadUrl;
		private bool isRequired;
		
		public bool HasUpdate
		{
			get => hasUpdate;
			set => hasUpdate = value;
		}
		
		public UpdateCheckCompleteness Completeness
		{
			get => completeness;
			set => completeness = value;
		}
		
		public string AvailableVersion
		{
			get => availableVersion;
			set => availableVersion = value;
		}
		
		public DateTime? PublishedAt
		{
			get => publishedAt;
			set => publishedAt = value;
		}
		
		public string Changelog
		{
			get => changelog;
			set => changelog = value;
		}
		
		public string DownloadUrl
		{
			get => downloadUrl;
			set => downloadUrl = value;
		}
		
		public bool IsRequired
		{
			get => isRequired;
			set => isRequired = value;
		}
		
		/// <summary>
		/// No-update result that claims completeness for all components; use the other overload to
		/// report a partial check.
		/// </summary>
		public static UpdateCheckResult NoUpdate()
		{
			return NoUpdate(UpdateCheckCompleteness.CompleteAllComponents);
		}

		public static UpdateCheckResult NoUpdate(UpdateCheckCompleteness completeness)
		{
			return new UpdateCheckResult
			{
				HasUpdate = false,
				Completeness = completeness
			};
		}
		
		/// <summary>
		/// Defaults to CompleteAllComponents; every field except DownloadUrl is taken from the
		/// arguments.
		/// </summary>
		public static UpdateCheckResult Available(string version, DateTime? publishedAt = null, string changelog = null, bool isRequired = false)
		{
			return Available(version, publishedAt, changelog, isRequired, UpdateCheckCompleteness.CompleteAllComponents);
		}

		public static UpdateCheckResult Available(string version, DateTime? publishedAt, string changelog, bool isRequired, UpdateCheckCompleteness completeness)
		{
			return new UpdateCheckResult
			{
				HasUpdate = true,
				AvailableVersion = version,
				PublishedAt = publishedAt,
				Changelog = changelog,
				IsRequired = isRequired,
				Completeness = completeness
			};
		}
	}
}
