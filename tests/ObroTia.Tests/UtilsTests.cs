using System;
using ObroTia.Utils;
using Xunit;

namespace ObroTia.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void Wgs2bd_ShiftsAPointInChina_LatitudeFirst()
        {
            // Tiananmen: GPS 39.908692,116.397477. In Beijing GCJ-02 adds about +0.0014/+0.0062 and
            // BD-09 another +0.0063/+0.0065, so Baidu's map has it at about 39.9164,116.4102.
            double[] bd = GpsToBaidu.wgs2bd(39.908692, 116.397477);
            Assert.InRange(bd[0], 39.9157, 39.9171);
            Assert.InRange(bd[1], 116.4095, 116.4109);
        }

        [Fact]
        public void Wgs2bd_LeavesAPointOutsideChinaUnshifted()
        {
            double[] bd = GpsToBaidu.wgs2bd(48.8584, 2.2945);
            Assert.Equal(48.8584, bd[0]);
            Assert.Equal(2.2945, bd[1]);
        }

        [Fact]
        public void GetShortDistance_IsInMetresAndTakesLongitudeFirst()
        {
            // One thousandth of a degree of latitude is about 111 m anywhere.
            Assert.InRange(MapUtils.GetShortDistance(116.4, 39.9, 116.4, 39.901), 110.5, 111.8);
            // At 60° north a degree of longitude is half as long as at the equator: ~55.6 km.
            Assert.InRange(MapUtils.GetShortDistance(10.0, 60.0, 11.0, 60.0), 55400, 55800);
            Assert.Equal(0.0, MapUtils.GetShortDistance(116.4, 39.9, 116.4, 39.9));
        }
    }
}
