/*
 * Holds the stored details of one cached icon fetch.
 */
namespace IxveLor.Infrastructure.Wpf.Controls;
using System;

/// <summary>
/// ETag may be null, and both times are in UTC.
/// </summary>
public sealed record IconCacheMeta(string Url, string? ETag, DateTime FetchedAtUtc, DateTime LastAccessUtc);
