/*
 * Declares the operations on a store of app-registered overlay paths: open, close, add, remove and
 * membership checks.
 */
namespace Mellera.OverlayDatabase
{
	public interface IDataManager
	{
		void Add(string appId, string path, int status);
		void Close();
		bool IsMember(string path, int status);
		void Open();
		void Remove();
		void Remove(string appId);
		void Remove(string appId, string path);
	}
}
