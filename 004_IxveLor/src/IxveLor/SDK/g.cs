/*
 * Defines the event argument types for a license refresh and a session acquisition, whose values
 * are fixed at construction, and UsageResult, the mutable outcome of a usage operation.
 * UsageResult is normally built through three factories: Ok for success, Error for a coded
 * failure, and Exceeded for a limit breach.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Licensing;
using IxveLor.Contracts.Licensing;

namespace IxveLor.SDK
{
	/// <summary>Событие обновления лицензии.</summary>
	public class LicenseRefreshedEventArgs : EventArgs
	{
		private readonly string productKey;
		private readonly LicenseResult result;
		
		public string ProductKey => this.productKey;
		public LicenseResult Result => this.result;
		
		public LicenseRefreshedEventArgs(string productKey, LicenseResult result)
		{
			this.productKey = productKey;
			this.result = result;
		}
	}

	public class SessionAcquiredEventArgs : EventArgs
	{
		private readonly string productKey;
		private readonly Guid sessionId;
		private readonly string sessionToken;
		private readonly DateTime expiresAt;
		
		public string ProductKey => this.productKey;
		public Guid SessionId => sessionId;
		public string SessionToken => this.sessionToken;
		public DateTime ExpiresAt => expiresAt;
		
		public SessionAcquiredEventArgs(string productKey, Guid sessionId, string sessionToken, DateTime expiresAt)
		{
			this.productKey = productKey;
			this.sessionId = sessionId;
			this.sessionToken = sessionToken;
			this.expiresAt = expiresAt;
		}
	}

	/// <summary>Результат операции с usage.</summary>
	public class UsageResult
	{
		private bool isSuccess;
		private int currentUsage;
		private int? limit;
		private int? remaining;
		private bool limitExceeded;
		private string errorCode;
		private string errorMessage;
		
		public bool IsSuccess
		{
			get => isSuccess;
			set => isSuccess = value;
		}
		
		public int CurrentUsage
		{
			get => currentUsage;
			set => currentUsage = value;
		}
		
		public int? Limit
		{
			get => limit;
			set => limit = value;
		}
		
		public int? Remaining
		{
			get => remaining;
			set => remaining = value;
		}
		
		public bool LimitExceeded
		{
			get => limitExceeded;
			set => limitExceeded = value;
		}
		
		public string ErrorCode
		{
			get => errorCode;
			set => errorCode = value;
		}
		
		public string ErrorMessage
		{
			get => errorMessage;
			set => errorMessage = value;
		}
		
		/// <summary>
		/// Leaves the error fields null and LimitExceeded false.
		/// </summary>
		public static UsageResult Ok(int currentUsage, int? limit = null, int? remaining = null)
		{
			return new UsageResult
			{
				IsSuccess = true,
				CurrentUsage = currentUsage,
				Limit = limit,
				Remaining = remaining
			};
		}
		
		/// <summary>
		/// Leaves the counts at 0 or null and LimitExceeded false, so an error here is kept
		/// distinct from an exceeded limit.
		/// </summary>
		public static UsageResult Error(string errorCode, string errorMessage)
		{
			return new UsageResult
			{
				IsSuccess = false,
				ErrorCode = errorCode,
				ErrorMessage = errorMessage
			};
		}
		
		/// <summary>
		/// Sets IsSuccess to false together with LimitExceeded and the fixed code
		/// USAGE_LIMIT_EXCEEDED. A null or empty message is replaced by the localized
		/// Usage.LimitExceeded text, with a built-in fallback.
		/// </summary>
		public static UsageResult Exceeded(int currentUsage, int? limit, int? remaining, string errorMessage = null)
		{
			return new UsageResult
			{
				IsSuccess = false,
				LimitExceeded = true,
				CurrentUsage = currentUsage,
				Limit = limit,
				Remaining = remaining,
				ErrorCode = "USAGE_LIMIT_EXCEEDED",
				ErrorMessage = string.IsNullOrEmpty(errorMessage) ? Localizer.Translate("Usage.LimitExceeded", "Лимит usage превышен") : errorMessage
			};
		}
	}
}
