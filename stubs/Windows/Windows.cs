// Stand-in for the Windows Runtime APIs that MomGnssServiceCS calls (Windows.Devices.Geolocation,
// Windows.UI.Notifications, Windows.Data.Xml.Dom), which don't exist on this machine. The GNSS
// device's state comes from the environment: GNSS_POSITION="lat,lon" is a fix, GNSS_ACCESS=denied
// is location turned off, neither is no fix. A toast is written on one line to standard error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Devices.Geolocation
{
    public struct BasicGeoposition
    {
        public double Latitude;
        public double Longitude;
    }

    public class Geopoint
    {
        public BasicGeoposition Position { get; internal set; }
    }

    public class Geocoordinate
    {
        public Geopoint Point { get; internal set; }
    }

    public class Geoposition
    {
        public Geocoordinate Coordinate { get; internal set; }
    }

    public class Geolocator
    {
        /// <summary>
        /// This stub ignores maximumAge and timeout, whereas the Windows Geolocator accepts a
        /// cached fix no older than maximumAge and gives up after timeout.
        /// </summary>
        public Task<Geoposition> GetGeopositionAsync(TimeSpan maximumAge, TimeSpan timeout)
        {
            if (Environment.GetEnvironmentVariable("GNSS_ACCESS") == "denied")
                throw new UnauthorizedAccessException("Access to location is denied.");
            string fix = Environment.GetEnvironmentVariable("GNSS_POSITION");
            if (fix == null)
                return Task.FromCanceled<Geoposition>(new CancellationToken(true));
            double[] latLon = fix.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            var position = new BasicGeoposition { Latitude = latLon[0], Longitude = latLon[1] };
            return Task.FromResult(new Geoposition { Coordinate = new Geocoordinate { Point = new Geopoint { Position = position } } });
        }
    }
}

namespace Windows.Data.Xml.Dom
{
    public interface IXmlNode
    {
        IXmlNode AppendChild(IXmlNode newChild);
    }

    public class XmlNode : IXmlNode
    {
        internal readonly System.Xml.XmlNode node;

        internal XmlNode(System.Xml.XmlNode node)
        {
            this.node = node;
        }

        internal static IXmlNode Wrap(System.Xml.XmlNode node)
        {
            return node is System.Xml.XmlElement element ? new XmlElement(element) : new XmlNode(node);
        }

        public IXmlNode AppendChild(IXmlNode newChild)
        {
            node.AppendChild(((XmlNode)newChild).node);
            return newChild;
        }
    }

    public class XmlElement : XmlNode
    {
        internal XmlElement(System.Xml.XmlElement element) : base(element) { }

        public void SetAttribute(string attributeName, string attributeValue)
        {
            ((System.Xml.XmlElement)node).SetAttribute(attributeName, attributeValue);
        }
    }

    public class XmlDocument
    {
        internal readonly System.Xml.XmlDocument document = new System.Xml.XmlDocument();

        public IReadOnlyList<IXmlNode> GetElementsByTagName(string tagName)
        {
            return document.GetElementsByTagName(tagName).Cast<System.Xml.XmlNode>().Select(XmlNode.Wrap).ToList();
        }

        public IXmlNode CreateTextNode(string data)
        {
            return XmlNode.Wrap(document.CreateTextNode(data));
        }
    }
}

namespace Windows.UI.Notifications
{
    using Windows.Data.Xml.Dom;

    public enum ToastTemplateType
    {
        ToastText02
    }

    public class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; }
    }

    public class ToastNotifier
    {
        public void Show(ToastNotification notification)
        {
            Console.Error.WriteLine(notification.Content.document.OuterXml);
        }
    }

    public static class ToastNotificationManager
    {
        public static XmlDocument GetTemplateContent(ToastTemplateType type)
        {
            var template = new XmlDocument();
            template.document.LoadXml("<toast><visual><binding template=\"" + type + "\"><text id=\"1\"></text><text id=\"2\"></text></binding></visual></toast>");
            return template;
        }

        /// <summary>
        /// This stub ignores applicationId; on Windows it names the app that the toasts are shown
        /// for.
        /// </summary>
        public static ToastNotifier CreateToastNotifier(string applicationId)
        {
            return new ToastNotifier();
        }
    }
}
