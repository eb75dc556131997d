/*
 * Holds one near-feature result (feature OID, distance, nearest point) and gives match and
 * ordering helpers for lists of such results. The search methods and the compare method have the
 * shapes of Predicate<T> and Comparison<T> delegates.
 */
using System;

namespace ArcGIS_Utils
{
    public class NearFeatData
    {
        /// <summary>
        /// Starts at -1 until a feature's OID is assigned.
        /// </summary>
        public int featOID = -1;
        public double dist;
        public ESRI.ArcGIS.Geometry.IPoint pNearPoint;    
    }

    public class NearFeatDataSearch
    {
        private int searchFeatOID;
        public bool SearchForFeature(NearFeatData pSearchData)
        {
            return searchFeatOID == pSearchData.featOID;
        }
        public NearFeatDataSearch(ESRI.ArcGIS.Geodatabase.IFeature pFeat)
        {
            // Only the OID is kept, so matching goes by OID and not by reference.
            searchFeatOID = pFeat.OID;
        }
    }

    public class IPointSearch
    {
        private ESRI.ArcGIS.Geometry.IPoint pSearchPt;
        public bool SearchForPoint(ESRI.ArcGIS.Geometry.IPoint pt)
        {
            // Uses exact double equality with no tolerance, so 1.0 and 1.0000001 do not match.
            return pt.X == pSearchPt.X && pt.Y == pSearchPt.Y;
        }
        public IPointSearch(ESRI.ArcGIS.Geometry.IPoint pPt)
        {
            pSearchPt = pPt;
        }
    }

    public class HelpFuncs{
         public static int NearFeatDataCompareByDist(NearFeatData f1, NearFeatData f2) 
        {
            // Gives ascending distance; double.CompareTo places NaN before every number.
            return f1.dist.CompareTo(f2.dist);
        }     
    }
}
