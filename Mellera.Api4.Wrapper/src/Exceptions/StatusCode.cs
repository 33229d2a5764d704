/*
 * Failure categories numbered in declaration order from Unauthorized as 0, so a default value
 * reads as Unauthorized. Inserting a member anywhere but the end renumbers every later one.
 */
using System;

namespace Mellera.Api4.Wrapper.Exceptions
{
	[Serializable()]
	public enum StatusCode
	{		
		Unauthorized = 0,
		BruteForceLocked,
		InternalServerError,
		Unhandled,
		UploadNotFound,
		UploadAccessDenied,		
		OutOfBackupLicense,
		OutOfSyncLicense,
		DuplicateBackupClientName,
		DuplicateSyncClientName,
		InvalidBackupLicense,
		InvalidSyncLicense,
		AccountLocked,
		InsufficientStorage,
		LockedDueToPayment,
		MissingBackupProduct,
		MissingSyncProduct,
		ConnectionError,
		TimeOut,
		ServiceUnavailable,
		ProxyAuthenticationRequired,
		FileShareNotFound,
		FileNotFound,
		FileAccessDenied,
		FileLocked,
		FileConflict,
	}
}
