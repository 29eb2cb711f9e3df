/*
 * Holds mutable usage state in internal fields: a pending flag, an enabled flag and three counter
 * maps keyed by string.
 */
using System;
using System.Collections.Generic;

namespace Licensing
{
	internal sealed class UsageState
	{
		internal string identifier = App.Strings.StringCache.GetString9();
		internal bool isPending;
		internal bool isEnabled;
		/// <summary>
		/// The keys use ordinal comparison, so "Export" and "export" are counted separately.
		/// </summary>
		internal Dictionary<string, long> usageCounts = new Dictionary<string, long>(StringComparer.Ordinal);
		internal Dictionary<string, long> pendingUsage = new Dictionary<string, long>(StringComparer.Ordinal);
		internal Dictionary<string, long> reportedUsage = new Dictionary<string, long>(StringComparer.Ordinal);
	}
}
