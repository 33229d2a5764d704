/*
 * Reason-phrase texts, one per API failure condition, held as compile-time constants so they can
 * appear in comparisons and switch cases. Each one is its constant's name split into capitalized
 * words, and the class is internal to the assembly.
 */
namespace Mellera.Api4.Wrapper.Exceptions
{
    static class ApiExceptionReasonPhrases 
	{ 
		public const string OutOfLicenses = "Out Of Licenses";
		public const string DuplicateClientName = "Duplicate Client Name";
		public const string MissingBackupProduct = "Missing Backup Product";
		public const string MissingSyncProduct = "Missing Sync Product";
		public const string AccountLocked = "Account Locked";
		public const string TooManyAttempts= "Too Many Attempts";
		public const string LockedDueToPayment = "Locked Due To Payment";
		public const string AccessDenied = "Access Denied";
		public const string InvalidSyncLicense = "Invalid Sync License";
		public const string InvalidBackupLicense = "Invalid Backup License";
	}
}
