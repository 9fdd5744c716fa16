using System;
using System.Collections.ObjectModel;

namespace VGRecoveryServer.Client
{
    /// <summary>
    /// One image group of a session, as the image view lists it.
    /// </summary>
    public class ImageGroupType
    {
        public String Guid { get; private set; }
        public int Index { get; private set; }
        public ObservableCollection<ImageType> Images { get; private set; }

        public ImageGroupType(String guid, int index)
        {
            Guid = guid;
            Index = index;
            Images = new ObservableCollection<ImageType>();
        }
    }
}
