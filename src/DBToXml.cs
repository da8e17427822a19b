/*
 * Reconciles media library file records with the XML collection file lists used for syncing. Each
 * of the three reconcile methods reads a set of files: the whole local library, one device drive,
 * or one playlist. It matches each file by path against the existing collection entries,
 * refreshing lmt and clearing deleted on a match and creating a new entry otherwise. It then marks
 * every entry that no file matched as deleted, and raises the collection version once if any entry
 * was added or marked. Only the whole-library pass rewrites paths through the hex-encoded folder
 * map built by InitializeInternalIndexMap and applied by ConveterToAsciiPath.
 */
using System.Collections.Generic;
using System.Data.Objects;
using System.Linq;
using System.Linq.Expressions;
using Nero.MediaLibrary;

namespace Elnolin.DeviceOperations
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// All members are static, so the class carries no instance state; the lazily compiled query
    /// below is shared by every caller.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors",
        Justification = "")]

    public class DBToXml
    {
        /// <summary>
        /// Holds the drive-to-files query; it stays null until the first read of CompiledFileQuery
        /// compiles it.
        /// </summary>
        private static Func<Nero.MediaLibrary.Entities, long, IQueryable<File>> compiledFileQuery;

        /// <summary>
        /// Returns a map from each indexed folder path to its hex encoding, or an empty map when
        /// the library has no indexed folders; Dictionary.Add throws if two indexed folders report
        /// the same path.
        /// </summary>
        public static Dictionary<string, string> InitializeInternalIndexMap()
        {
            var indexFolderMap = new Dictionary<string, string>();

            MediaLibraries.LocalLibrary.Invoke(
                mediaLibrary =>
                    {
                        foreach (var indexedFolder in mediaLibrary.IndexedFolders)
                        {
                            // The folder path is hex encoded with the encoding name "utf-8", so
                            // the map value is built from the folder text alone.
                            var folderAscII = HexCode.ToHex(indexedFolder.FolderPath, "utf-8");
                            indexFolderMap.Add(indexedFolder.FolderPath, folderAscII);
                        }
                    });

            return indexFolderMap;
        }

        /// <summary>
        /// Entries are tried in dictionary enumeration order, and the first key found anywhere in
        /// path wins, so with nested indexed folders the result depends on that order. Contains is
        /// ordinal and case-sensitive, and Replace rewrites every occurrence of the key, appending
        /// a backslash to the value. For key "C:\M", value "V" and path "C:\M\a.mp3", the result is
        /// "V\" followed by "\a.mp3".
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0",
            Justification = "<Pending>")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Conveter",
            Justification = "<Pending>")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1",
            Justification = "<Pending>")]
        public static string ConveterToAsciiPath(Dictionary<string, string> indexFolderMap, string path)
        {
            // A path under no indexed folder comes back as this empty string, not as the original
            // path.
            var returnPath = string.Empty;
            foreach (var item in indexFolderMap)
            {
                if (path.Contains(item.Key))
                {
                    returnPath = path.Replace(item.Key, item.Value + "\\");
                    return returnPath;
                }
            }
            
            return returnPath;
        }

        /// <summary>
        /// Reconciles every local library file against the collection whose id is the fixed string
        /// passed to the helper calls below.
        /// </summary>
        public static void ConvertLocalDBInfoToXml()
        {
            // The map is built once, before the pass, so every file path is converted with the
            // same folder set.
            var indexFolderMap = InitializeInternalIndexMap();
            bool isNeedChangeVersion = false;
            MediaLibraries.LocalLibrary.Invoke(
                mediaLibrary =>
                    {
                        // A null list means there is nothing to match, so every file becomes a new
                        // entry and the deletion pass is skipped.
                        var collectionFileList = DataLibrary.XmlHelp.XmlSyncHelper.Instance.GetFileList(DataLibrary.XmlHelp.XmlOperator.Instance.LocalDeviceId,
                                    "588D40BB-D11E-4353-AE82-6E0D9D59224D");

                        // Rows with key 0 are left out, and ToList finishes the query before the
                        // nested loops start.
                        var files = mediaLibrary.Entities.File.Where(file => file.PKFile != 0).ToList();
                        
                        var tempFileList = new List<DataLibrary.XmlHelp.collectionFile>();

                        foreach (var file in files)
                        {
                            // Files outside every indexed folder get an empty path here, so they
                            // all compare as the same path.
                            var filePath = ConveterToAsciiPath(indexFolderMap, file.Uri.LocalPath);

                            var isContain = false;
                            if (collectionFileList != null)
                            {
                                // The search is linear, and the first entry with an equal path is
                                // taken.
                                foreach (var tempFile in collectionFileList)
                                {
                                    if (tempFile.path == filePath)
                                    {
                                        // A changed lmt alone does not set isNeedChangeVersion;
                                        // only additions and deletions raise the version.
                                        if (tempFile.lmt != file.FileModificationTime)
                                        {
                                            tempFile.lmt = file.FileModificationTime;
                                        }
                                        // Recording the match keeps it out of the Except result
                                        // below, so it is not marked deleted.
                                        tempFileList.Add(tempFile);
                                        tempFile.deleted = false;
                                        isContain = true;
                                        break;
                                    }
                                }
                            }
                            if (!isContain)
                            {
                                var collectionFile = DataLibrary.XmlHelp.XmlSyncHelper.Instance.CreateCollectionFile(file.FileModificationTime, filePath);
                                DataLibrary.XmlHelp.XmlSyncHelper.Instance.AddMediaItemToList(DataLibrary.XmlHelp.XmlOperator.Instance.LocalDeviceId, collectionFile, "588D40BB-D11E-4353-AE82-6E0D9D59224D");
                                // The new entry is also recorded, so even if the add put it into
                                // collectionFileList, the Except below leaves it unmarked.
                                tempFileList.Add(collectionFile);
                                isNeedChangeVersion = true;
                            }
                        }

                        if (collectionFileList != null)
                        {
                            // Except yields, once each under CollectionFileCompare's equality, the
                            // listed entries that were not matched in this pass.
                            var lastDiffrientList = collectionFileList.Except(tempFileList, new CollectionFileCompare()).ToList();

                            foreach (var tempCollectionFile in lastDiffrientList)
                            {
                                // Stale entries are only flagged, never removed, so they stay in
                                // the list.
                                tempCollectionFile.deleted = true;
                                isNeedChangeVersion = true;
                            }
                        }
                        // The version is updated at most once per call, however many entries
                        // changed.
                        if (isNeedChangeVersion)
                        {
                            DataLibrary.XmlHelp.XmlSyncHelper.Instance.UpdateCollectionVersion(DataLibrary.XmlHelp.XmlOperator.Instance.LocalDeviceId, "588D40BB-D11E-4353-AE82-6E0D9D59224D");
                        }
                    });
        }

        /// <summary>
        /// Compiles the query on first read and returns the cached delegate afterwards, so the LINQ
        /// expression is translated only once.
        /// </summary>
        protected static Func<Entities, long, IQueryable<File>> CompiledFileQuery
        {
            get
            {
                if (compiledFileQuery == null)
                {
                    // The two from clauses with the where form an inner join of files to their
                    // folders on FKFolder, filtered to folders on the given drive.
                    Expression<Func<Entities, long, IQueryable<File>>> expression =
                        (entities, pkDrive) => from file in entities.File
                                               from folder in entities.Folder
                                               where folder.FKDrive == pkDrive && file.FKFolder == folder.PKFolder
                                               select file;
                    compiledFileQuery = CompiledQuery.Compile(expression);
                }

                return compiledFileQuery;
            }
        }

        /// <summary>
        /// Reconciles one device drive against the in-memory cached sync node, not through the
        /// helper's file-list calls, using raw local paths. It returns without changes if the cache
        /// is null, no node has deviceId, or no drive is named volumeUri.AbsoluteUri.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        
        public static void CovertDeviceDBInfoToXml(Uri volumeUri, string deviceId)
        {
            if (DataLibrary.XmlHelp.XmlSyncHelper.Instance.SyncNodeCacheList == null)
            {
                return;
            }

            bool isNeedChangeVersion = false;
            MediaLibraries.DeviceLibrary.Invoke(mediaLibrary =>
            {
                // The first cached node with this DeviceId is used.
                var tempSyncNode = DataLibrary.XmlHelp.XmlSyncHelper.Instance.SyncNodeCacheList.FirstOrDefault(s => s.DeviceId == deviceId);
            	if (tempSyncNode == null)
            	{
            		return;
            	}
            	// Only the first cached collection of the node is read, so index 0 must exist.
            	var collectionFileList = tempSyncNode.CollectionCacheList[0].FileList;
                // The fresh list goes onto the node, but the local variable stays null, so
                // matching and deletion are skipped and every file is appended as new.
                if (collectionFileList == null)
                {
                    tempSyncNode.CollectionCacheList[0].FileList = new List<DataLibrary.XmlHelp.collectionFile>();
                }

                // Casting to long? makes FirstOrDefault give null rather than 0 when no drive
                // matches.
                var drivePK = (from drive in mediaLibrary.Entities.Drive
                                        where drive.DriveName == volumeUri.AbsoluteUri
                                        select (long?)drive.PKDrive).FirstOrDefault();
                if (drivePK == null)
                {
                    return;
                }

                var fileSet = CompiledFileQuery(mediaLibrary.Entities, drivePK.Value);
                
                var files = fileSet.ToList();
                var tempFileList = new List<DataLibrary.XmlHelp.collectionFile>();

                foreach (var file in files)
                {
                    var isContain = false;
                    if (collectionFileList != null)
                    {
                        foreach (var tempFile in collectionFileList)
                        {
                            // An exception while comparing an entry is written to the console, and
                            // the scan moves on to the next entry.
                            try
                            {
                                if (tempFile.path == file.Uri.LocalPath)
                                {
                                    if (tempFile.lmt != file.FileModificationTime)
                                    {
                                        tempFile.lmt = file.FileModificationTime;
                                    }

                                    tempFileList.Add(tempFile);
                                    tempFile.deleted = false;
                                    isContain = true;
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.ToString());
                            }
                        }
                    }
                    if (!isContain)
                    {
                        var collectionFile = DataLibrary.XmlHelp.XmlSyncHelper.Instance.CreateCollectionFile(file.FileModificationTime, file.Uri.LocalPath);
                        tempSyncNode.CollectionCacheList[0].FileList.Add(collectionFile);
                        tempFileList.Add(collectionFile);
                        isNeedChangeVersion = true;
                    }
                }
                if(collectionFileList != null)
                {
                    var lastDiffrientList = collectionFileList.Except(tempFileList, new CollectionFileCompare()).ToList();

                    foreach (var tempCollectionFile in lastDiffrientList)
                    {
                        tempCollectionFile.deleted = true;
                        isNeedChangeVersion = true;
                    }
                }
                if (isNeedChangeVersion)
                {
                    // The cached version is raised by one in place; for example, 4 becomes 5.
                    tempSyncNode.CollectionCacheList[0].Collection.version = tempSyncNode.CollectionCacheList[0].Collection.version + 1;
                }
            });
        }

        /// <summary>
        /// Reconciles one playlist's files against the collection collectionId in the local
        /// library, comparing raw local paths without the folder map.
        /// </summary>
        public static void RefreshPlaylistToCollection(long playlistId, string collectionId)
        {
            bool isNeedChangeVersion = false;
            MediaLibraries.LocalLibrary.Invoke(mediaLibrary =>
                {
                    var collectionFileList = DataLibrary.XmlHelp.XmlSyncHelper.Instance.GetFileList(DataLibrary.XmlHelp.XmlOperator.Instance.LocalDeviceId, collectionId);
                    // Only rows whose FKPlaylist equals playlistId are taken, and the file details
                    // come through each row's File.
                    var playlistFiles =
                            (mediaLibrary.Entities.PlaylistFile).Where(file => file.FKPlaylist == playlistId).ToList();

                    var tempFileList = new List<DataLibrary.XmlHelp.collectionFile>();

                    foreach (var file in playlistFiles)
                    {
                        var isContain = false;
                        if (collectionFileList != null)
                        {
                            foreach (var tempFile in collectionFileList)
                            {
                                if (tempFile.path == file.File.Uri.LocalPath)
                                {
                                    if (tempFile.lmt != file.File.FileModificationTime)
                                    {
                                        tempFile.lmt = file.File.FileModificationTime;
                                    }
                                    tempFileList.Add(tempFile);
                                    tempFile.deleted = false;
                                    isContain = true;
                                    break;
                                }
                            }
                        }
                        if (!isContain)
                        {
                            var collectionFile = DataLibrary.XmlHelp.XmlSyncHelper.Instance.CreateCollectionFile(file.File.FileModificationTime, file.File.Uri.LocalPath);
                            DataLibrary.XmlHelp.XmlSyncHelper.Instance.AddMediaItemToList(DataLibrary.XmlHelp.XmlOperator.Instance.LocalDeviceId, collectionFile, collectionId);
                            tempFileList.Add(collectionFile);
                            isNeedChangeVersion = true;
                        }
                    }

                    if (collectionFileList != null)
                    {
                        var lastDiffrientList = collectionFileList.Except(tempFileList, new CollectionFileCompare()).ToList();

                        foreach (var tempCollectionFile in lastDiffrientList)
                        {
                            tempCollectionFile.deleted = true;
                            isNeedChangeVersion = true;
                        }
                    }
                    // As in the other passes, an lmt refresh alone does not lead to this version
                    // update.
                    if (isNeedChangeVersion)
                    {
                        DataLibrary.XmlHelp.XmlSyncHelper.Instance.UpdateCollectionVersion(DataLibrary.XmlHelp.XmlOperator.Instance.LocalDeviceId, collectionId);
                    }

                });
        }
    }
}
