/*
 * Wraps the library's network capture parameters in properties that pass through to one inner
 * instance, translating the two enum kinds by cast. An implicit conversion hands that inner
 * instance back to the library.
 */
using Rti.Utility;
using System.Collections.Generic;
using System.Linq;

namespace ElviLor.Enc.Net
{
    public class RtiNetworkCaptureParams
    {
        readonly NetworkCaptureParams _params = new NetworkCaptureParams();
        public IList<string> Transports
        {
            get => _params.Transports;
            set => _params.Transports = value;
        }
        public ContentKind DroppedContent
        {
            // The casts map by numeric value, so each member of the local enum must have the same
            // number as its library counterpart.
            get => (ContentKind)_params.DroppedContent;
            set => _params.DroppedContent = (Rti.Utility.ContentKind)value;
        }
        public TrafficKind Traffic
        {
            get => (TrafficKind)_params.Traffic;
            set => _params.Traffic = (Rti.Utility.TrafficKind)value;
        }
        public bool ParseEncryptedContent
        {
            get => _params.ParseEncryptedContent;
            set => _params.ParseEncryptedContent = value;
        }
        public int FrameQueueSize
        {
            get => _params.FrameQueueSize;
            set => _params.FrameQueueSize = value;
        }

        public RtiNetworkCaptureParams()
        {
            _params = new NetworkCaptureParams();
        }

        public RtiNetworkCaptureParams WithTransports(params string[] transports)
        {
            // Copies the given names into a new list and returns this, so calls can be chained.
            Transports = transports.ToList();
            return this;
        }

        public static implicit operator NetworkCaptureParams(RtiNetworkCaptureParams parameter) => parameter._params;
    }
}
