using System;
using VGRecoveryServer.Common.Client;
using VGRecoveryServer.Common.Server;

namespace VGRecoveryServer.Client
{
    /// <summary>
    /// One image of a group; Index is the image's number in its session.
    /// </summary>
    public class ImageType
    {
        public ImageGroupType Group { get; private set; }
        public int Index { get; private set; }
        public CheckoutState Checkout { get; set; }
        public String Size { get; private set; }

        public ImageType(ImageGroupType group, int index, CheckoutState checkout, String size)
        {
            Group = group;
            Index = index;
            Checkout = checkout;
            Size = size;
        }

        public String Preview
        {
            get { return new DownloadLink(Group.Guid, Index).Link; }
        }
    }
}
