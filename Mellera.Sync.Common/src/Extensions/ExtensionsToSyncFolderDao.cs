/*
 * Picks the home folder (the one that is not a team folder) and the optional team folder from all
 * stored sync folders, each read inside its own completed transaction scope.
 */
using System;
using System.Linq;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Entities;
using System.Transactions;

namespace Mellera.Sync.Common.Extensions
{
	public static class ExtensionsToSyncFolderDao
	{
		public static ISyncFolder GetSyncHomeFolder(this ISyncFolderDao syncFolderDao)
		{
			ISyncFolder syncFolder;
			using (var trans = new TransactionScope())
			{
				// Single throws unless exactly one non-team folder exists.
				syncFolder = syncFolderDao.GetAll().Single(sf => !sf.IsTeam);
				trans.Complete();
			}

			return syncFolder;
		}

		public static ISyncFolder GetCommonHomeFolder(this ISyncFolderDao syncFolderDao)
		{
			ISyncFolder syncFolder;
			using (var trans = new TransactionScope())
			{
				// Returns null when no team folder exists; more than one still throws.
				syncFolder = syncFolderDao.GetAll().SingleOrDefault(sf => sf.IsTeam);
				trans.Complete();
			}

			return syncFolder;
		}
	}
}
