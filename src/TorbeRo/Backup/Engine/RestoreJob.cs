using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TorbeRo.Backup.Engine.Status;
using TorbeRo.Base.StreamImpl;

namespace TorbeRo.Backup.Engine
{
	/// <summary>
	/// Restores stored files and folders to this computer.
	/// </summary>
	public class RestoreJob : IDisposable
	{
		private readonly List<FolderItem> folders = new List<FolderItem>();
		private readonly List<FileItem> files = new List<FileItem>();
		private readonly CopyStatus status = new CopyStatus();
		private EventHandler<ItemErrorEventArgs> itemFailed;
		private bool overwrite;
		private bool onlyNewFiles;
		private string decryptionPassword;
		private bool restoreNtfsPermissions;
		private bool restoreToOriginalLocation;
		private string destination;
		private DateTime pointInTime;
		private bool restoreDeletedFiles = true;
		private bool limitRestore;

		public void AddFolders( IEnumerable<FolderItem> items ) { folders.AddRange( items ); }

		public void AddFiles( IEnumerable<FileItem> items ) { files.AddRange( items ); }

		/// <summary>
		/// Adds a handler called for each item that fails to restore.
		/// </summary>
		public void AddItemFailedHandler( EventHandler<ItemErrorEventArgs> handler ) { itemFailed += handler; }

		/// <summary>
		/// Whether files that exist at the destination are replaced.
		/// </summary>
		public void SetOverwrite( bool value ) { overwrite = value; }

		public bool GetOverwrite() { return overwrite; }

		/// <summary>
		/// Whether only files newer than those at the destination are restored.
		/// </summary>
		public void SetOnlyNewFiles( bool value ) { onlyNewFiles = value; }

		public void SetDecryptionPassword( string value ) { decryptionPassword = value; }

		public void SetRestoreNtfsPermissions( bool value ) { restoreNtfsPermissions = value; }

		public bool GetRestoreNtfsPermissions() { return restoreNtfsPermissions; }

		public void SetRestoreToOriginalLocation( bool value ) { restoreToOriginalLocation = value; }

		/// <summary>
		/// The folder restored into when not restoring to the original location.
		/// </summary>
		public void SetDestination( string value ) { destination = value; }

		public string GetDestination() { return destination; }

		/// <summary>
		/// Restores the versions that were latest at this time; DateTime.MaxValue means the latest.
		/// </summary>
		public void SetPointInTime( DateTime value ) { pointInTime = value; }

		/// <summary>
		/// Whether files that a backup run found deleted from their source are restored; they are
		/// unless told otherwise.
		/// </summary>
		public void SetRestoreDeletedFiles( bool value ) { restoreDeletedFiles = value; }

		/// <summary>
		/// Whether the stored data is read no faster than the engine's bandwidth limit.
		/// </summary>
		public void SetLimitRestore( bool value ) { limitRestore = value; }

		/// <summary>
		/// Polled before each file; when it tells to stop, the files left are not restored.
		/// </summary>
		public ICancelable Cancelable { get; set; }

		/// <summary>
		/// Called with the file restored and the path it was written to.
		/// </summary>
		public Action<FileItem, string> FileRestored { get; set; }

		/// <summary>
		/// Restores the added files and folders, counting the results in <see cref="GetStatus"/>:
		/// of each file the version modified last at the point in time (in local time, unless its
		/// kind says otherwise), written to its source path, or else under the destination by its
		/// path from the item selected (a folder keeps its name, the top of the backups gives the
		/// whole source path), with its modify time. A file that exists there is replaced when
		/// overwrite is on; with only-new files when the version is newer than it; else it is skipped.
		/// </summary>
		public void Run()
		{
			Stopwatch watch = Stopwatch.StartNew();
			foreach ( FileItem file in files )
			{
				RestoreFile( file, file.GetName() );
			}
			foreach ( FolderItem folder in folders )
			{
				RestoreFolder( folder, folder.GetName() );
			}
			status.ElapsedTime = watch.Elapsed;
			status.Speed = (long)( status.DataSize / Math.Max( watch.Elapsed.TotalSeconds, 0.001 ) );
		}

		private void RestoreFolder( FolderItem folder, string relativePath )
		{
			foreach ( FileItem file in folder.GetFiles() )
			{
				RestoreFile( file, Path.Combine( relativePath, file.GetName() ) );
			}
			foreach ( FolderItem subfolder in folder.GetSubfolders() )
			{
				RestoreFolder( subfolder, Path.Combine( relativePath, subfolder.GetName() ) );
			}
		}

		private void RestoreFile( FileItem file, string relativePath )
		{
			if ( Cancelable != null && Cancelable.IsCanceled )
			{
				return;
			}
			DateTime limit = pointInTime == DateTime.MaxValue ? DateTime.MaxValue : pointInTime.ToUniversalTime();
			BackupVersion version = file.GetVersions()
				.Where( candidate => candidate.ModifyDateUTC == null || candidate.ModifyDateUTC <= limit )
				.OrderByDescending( candidate => candidate.ModifyDateUTC ?? DateTime.MinValue )
				.ThenByDescending( candidate => candidate.StorageKey, StringComparer.Ordinal )
				.FirstOrDefault();
			BackupStorage storage = file.GetTarget().GetStorage();
			if ( version == null || !restoreDeletedFiles && storage.History.IsDeletedLocally( storage.DestinationId, version.HistoryPath ?? file.GetPath() ) )
			{
				return;
			}
			string target = restoreToOriginalLocation ? version.HistoryPath ?? file.GetPath() : Path.Combine( destination, relativePath );
			string temp = target + ".restoring";
			try
			{
				if ( File.Exists( target ) && !overwrite && ( !onlyNewFiles || File.GetLastWriteTimeUtc( target ) >= version.ModifyDateUTC ) )
				{
					status.ExistingFilesSkipCount++;
					return;
				}
				Directory.CreateDirectory( Path.GetDirectoryName( Path.GetFullPath( target ) ) );
				StoredVersionHeader header = null;
				Stream opened = storage.Storage.OpenRead( version.StorageKey );
				using ( Stream stored = limitRestore ? EngineSettings.Instance.Bandwidth.Limit( opened ) : opened )
				{
					// A simple backup's plain copy has no header: it is restored as it is.
					bool plain = StoredVersionHeader.Read( stored ) == null;
					stored.Position = 0;
					using ( Stream content = plain ? stored : StoredVersion.OpenContent( stored, decryptionPassword, out header ) )
					using ( Stream output = File.Create( temp ) )
					{
						content.CopyTo( output );
						status.DataSize += output.Length;
					}
				}
				File.Delete( target );
				File.Move( temp, target );
				if ( header != null )
				{
					File.SetLastWriteTimeUtc( target, header.ModifyDateUTC );
				}
				status.UploadedFileCount++;
				FileRestored?.Invoke( file, target );
			}
			catch ( Exception e )
			{
				if ( File.Exists( temp ) )
				{
					File.Delete( temp );
				}
				status.FailedFileCount++;
				itemFailed?.Invoke( this, new ItemErrorEventArgs( file, e ) );
			}
		}

		public CopyStatus GetStatus() { return status; }

		/// <summary>
		/// Forgets the items and handlers added.
		/// </summary>
		public void Dispose()
		{
			files.Clear();
			folders.Clear();
			itemFailed = null;
			FileRestored = null;
		}
	}

	/// <summary>
	/// Tells which item failed and why.
	/// </summary>
	public class ItemErrorEventArgs : EventArgs
	{
		private readonly BackupItem item;
		private readonly Exception error;

		public ItemErrorEventArgs( BackupItem item, Exception error )
		{
			this.item = item;
			this.error = error;
		}

		public BackupItem GetItem() { return item; }

		public Exception GetError() { return error; }
	}
}
