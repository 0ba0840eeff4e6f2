/*
 * Lists background sync modes: by client, on, off, or on via automatic online/offline.
 */
namespace AldeLin.Model.Configuration
{
	public enum BackgroundSyncClientType
	{
		ByClient, 
		On, 
		Off, 
		OnByAutoOnlineOffline		
	}
}
