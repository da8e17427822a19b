// Plain stand-in for the global metadata and thumbnail engine (Nero.Framework.SmmContracts,
// Nero.Framework.SmmBasics, Nero.MediaLibrary.SmmComponents): property keys and containers with
// the members src/ uses; no stream metadata and no thumbnail is known.
namespace Nero.Framework.SmmContracts
{
    using System;

    public enum PredefinedPropertyKey
    {
        GmdsAudioRvaAlbumScale,
        GmdsHasCoverArt,
        GmdsCoverArtType,
        GmdsCoverArtData,
        GmdsCoverArtName,
        GmdsBitrate,
        GmdsTrackVolume,
        ExtendedMediaStreamIndexKey,
        ExtendedMediaStreamTypeKey,
        DimensionKey,
        Dimension = DimensionKey,
        StreamType,
        Extension
    }

    public enum ExtendedPropertyKey
    {
        ExtendedMediaStreamRotationKey,
        Rotation = ExtendedMediaStreamRotationKey
    }

    public enum GmdsUpdate
    {
        DontUpdate,
        LocalRead,
        CheckExistenceForItems
    }

    public enum ThumbnailSize
    {
        Medium,
        Large,
        Size256x256Cropped
    }

    public enum ThumbnailExtraction
    {
        NoDefaultThumbnails
    }

    public struct Dimension
    {
        public int Width { get; set; }

        public int Height { get; set; }
    }

    public interface IPropertyKey
    {
    }

    public interface IPropertyContainer
    {
        object TryGetObject(IPropertyKey key);
    }

    public interface IObjectMetadata
    {
        int StreamCount { get; }

        IPropertyContainer GetStreamMetadata(int index);
    }

    public interface IMediaPath
    {
    }

    public interface IThumbnailQuery
    {
    }

    public class MediaObjectId
    {
        public MediaObjectId(long folderId, string baseName, bool isSource)
        {
            this.FolderId = folderId;
            this.BaseName = baseName;
        }

        public long FolderId { get; private set; }

        public string BaseName { get; private set; }

        public IMediaPath GetPathToObject()
        {
            return Nero.MediaLibrary.SmmComponents.PathMapper.GetPathToObject(this);
        }
    }
}

namespace Nero.Framework.SmmBasics
{
    using System;
    using System.Collections.Generic;
    using Nero.Framework.SmmContracts;

    public class MediaPath : IMediaPath
    {
        public MediaPath(Uri uri, bool isFolder)
        {
            this.Uri = uri;
        }

        public MediaPath(string path, bool isFolder)
            : this(new Uri(path), isFolder)
        {
        }

        public Uri Uri { get; private set; }
    }

    public static class PropertyKeyFactory
    {
        public static IPropertyKey Create(PredefinedPropertyKey key)
        {
            return new PropertyKey(key);
        }

        public static IPropertyKey Create(ExtendedPropertyKey key)
        {
            return new PropertyKey(key);
        }

        private sealed class PropertyKey : IPropertyKey
        {
            private readonly object key;

            public PropertyKey(object key)
            {
                this.key = key;
            }

            public override bool Equals(object obj)
            {
                var other = obj as PropertyKey;
                return other != null && this.key.Equals(other.key);
            }

            public override int GetHashCode()
            {
                return this.key.GetHashCode();
            }
        }
    }

    public class PropertyContainer : IPropertyContainer
    {
        private readonly Dictionary<IPropertyKey, object> values = new Dictionary<IPropertyKey, object>();

        public void SetInt32(IPropertyKey key, int value)
        {
            this.values[key] = value;
        }

        public void SetString(IPropertyKey key, string value)
        {
            this.values[key] = value;
        }

        public void SetBytes(IPropertyKey key, byte[] value)
        {
            this.values[key] = value;
        }

        public object TryGetObject(IPropertyKey key)
        {
            object value;
            return this.values.TryGetValue(key, out value) ? value : null;
        }
    }

    public class ThumbnailQuery : IThumbnailQuery
    {
        public ThumbnailQuery(MediaObjectId objectId, DateTime fileModificationTime, ThumbnailSize size, GmdsUpdate update, ThumbnailExtraction extraction)
        {
        }
    }
}

namespace Nero.MediaLibrary
{
    using System;
    using System.Collections.Generic;
    using Nero.Framework.SmmBasics;
    using Nero.Framework.SmmContracts;

    public static class SmmComponents
    {
        private static readonly MediaPathMapper pathMapper = new MediaPathMapper();
        private static readonly MetadataProvider globalMetadataProvider = new MetadataProvider();

        public static MediaPathMapper PathMapper
        {
            get { return pathMapper; }
        }

        public static MetadataProvider GlobalMetadataProvider
        {
            get { return globalMetadataProvider; }
        }

        public class MediaPathMapper
        {
            public MediaObjectId GetObjectId(IMediaPath path)
            {
                var mediaPath = (MediaPath)path;
                return new MediaObjectId(0, mediaPath.Uri.AbsoluteUri, true);
            }

            public IMediaPath GetPathToObject(MediaObjectId objectId)
            {
                return new MediaPath(new Uri(objectId.BaseName, UriKind.RelativeOrAbsolute), false);
            }
        }

        /// <summary>
        /// No stream metadata is known; stored metadata is not kept.
        /// </summary>
        public class MetadataProvider
        {
            public IObjectMetadata GetMetadata(IMediaPath path, List<IPropertyKey> keys, DateTime fileModificationTime, GmdsUpdate update)
            {
                return new ObjectMetadata();
            }

            public void StoreMetadata(IMediaPath path, PropertyContainer properties, DateTime fileModificationTime)
            {
            }
        }

        private sealed class ObjectMetadata : IObjectMetadata
        {
            public int StreamCount
            {
                get { return 0; }
            }

            public IPropertyContainer GetStreamMetadata(int index)
            {
                throw new ArgumentOutOfRangeException("index");
            }
        }
    }
}
