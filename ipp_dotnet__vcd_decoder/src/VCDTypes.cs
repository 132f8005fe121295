using System.Collections.Generic;

namespace ipp_dotnet__vcd_decoder
{
    public enum EVCD_TrackerState
    {
        OFF = 0,
        DOME_AUTO = 1,
        DOME_CLICK = 2,
        DOME_EVENT = 3,
        CONFIRMED = 4,
    }

    public enum EVCD_DomeStatus
    {
        NOT_KNOWN = 0,
        NOTAVAILABLE = 1,
        FIXED = 2,
        IDLE = 3,
        IDLEAFTERGUARDTOUR = 4,
        TRACKING = 5,
        SEARCHINGFORTARGET = 6,
        TARGETLOST = 7,
    }

    /// <summary>
    /// One analysed object. Coordinates are fractions of the image, 0..1 inside it.
    /// </summary>
    public class VCDObject
    {
        public uint m_objectId;
        public string m_class = "";
        public bool m_isInView;
        public bool m_isTracked;
        public bool m_isThermal;
        public bool m_isAlarming;
        public double m_bbLeft;
        public double m_bbTop;
        public double m_bbRight;
        public double m_bbBottom;
        public List<KeyValuePair<double, double>> m_shape = new List<KeyValuePair<double, double>>();
        public List<KeyValuePair<double, double>> m_traj = new List<KeyValuePair<double, double>>();

        public List<KeyValuePair<double, double>> getShape()
        {
            return m_shape;
        }

        public List<KeyValuePair<double, double>> getTrajectory()
        {
            return m_traj;
        }
    }

    public class VCDCounter
    {
        public string m_name = "";
        public uint m_value;
    }

    /// <summary>
    /// One drawn part of a rule: a Field, a Line or a Route, with its crossing direction (0 none,
    /// 1 or 2) and, for a route, its width at each point as a fraction of the image height.
    /// </summary>
    public class VCDPrimitive
    {
        public string m_primitiveName = "";
        public byte m_primitiveDirection;
        public List<string> m_primitiveDistance = new List<string>();
        public List<KeyValuePair<double, double>> m_points = new List<KeyValuePair<double, double>>();

        public List<KeyValuePair<double, double>> getPoints()
        {
            return m_points;
        }
    }

    public class VCDRuleSetup
    {
        public List<VCDPrimitive> m_primitves = new List<VCDPrimitive>();

        public List<VCDPrimitive> getPrmitive()
        {
            return m_primitves;
        }
    }

    /// <summary>
    /// The camera's position; m_isWCS tells that it is given in world coordinates.
    /// </summary>
    public class VCDCamPos
    {
        public bool m_isWCS;
        public double m_longitude;
        public double m_latitude;
        public double m_panAngle;

        internal bool SamePosition(VCDCamPos other)
        {
            return m_isWCS == other.m_isWCS && m_longitude == other.m_longitude && m_latitude == other.m_latitude && m_panAngle == other.m_panAngle;
        }
    }
}
