/*
 * Three root folder kinds numbered 0 to 2; the default value is Files.
 */
namespace Mellera.Api4.Wrapper.Entities
{
	public enum RootFolderType
	{
		Files = 0,
		Common,
		Backup
	}
}
