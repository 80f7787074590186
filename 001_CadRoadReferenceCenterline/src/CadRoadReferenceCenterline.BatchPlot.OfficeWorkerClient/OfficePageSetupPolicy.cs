/*
 * Reduces an office page setup policy string to its only accepted value: blank or whitespace-only
 * input defaults to PreserveSourceOnly, and any other text throws.
 */
namespace CadRoadReferenceCenterline.BatchPlot { using System;
/// <summary>
/// The match is ordinal and case-sensitive after trimming, so "preservesourceonly" throws
/// InvalidOperationException, while " PreserveSourceOnly " passes and yields the constant, not the
/// input.
/// </summary>
public static class OfficePageSetupPolicy{public const string PreserveSourceOnly="PreserveSourceOnly";public static string Normalize(string value){if(string.IsNullOrEmpty(value)||value.Trim().Length==0)return PreserveSourceOnly;if(!string.Equals(value.Trim(),PreserveSourceOnly,StringComparison.Ordinal))throw new InvalidOperationException("Office page setup policy is unsupported: "+value);return PreserveSourceOnly;}}
}
