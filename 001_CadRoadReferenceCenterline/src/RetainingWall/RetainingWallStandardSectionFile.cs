using System.Collections.Generic;
using System.Runtime.Serialization;
using CadRoadReferenceCenterline.CoreSettings;

namespace CadRoadReferenceCenterline.RetainingWall
{
    /// <summary>The content of a *.rwsection file: wall type, target height and the standard rows.</summary>
    [DataContract]
    public sealed class RetainingWallStandardSectionFile
    {
        [DataMember(Order = 1)]
        public string WallTypeName { get; set; }

        [DataMember(Order = 2)]
        public double TargetHeight { get; set; }

        [DataMember(Order = 3)]
        public List<RetainingWallStandardRowSettings> Rows { get; set; }
    }
}
