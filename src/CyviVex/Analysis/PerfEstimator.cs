/*
 * Estimates how long one frame of a model takes on four targets (desktop, desktop VR, mobile VR,
 * mobile AR) from its triangle and material counts. It turns that time into a number of vsync
 * intervals at each target's frame rate and grades the number as Good, Ok or Bad. Each grading
 * method calls its target's vsync count, which calls that target's frame-time estimate. Desktop VR
 * reuses the desktop estimate, and mobile AR reuses the mobile VR one.
 */
using System;

namespace CyviVex.Analysis
{
    static class PerfEstimator
    {
        private const float DesktopTargetFPS = 60.0f;
        private const float DesktopVRTargetFPS = 90.0f;
        private const float MobileVRTargetFPS = 72.0f;
        private const float MobileARTargetFPS = 60.0f;

        private const int DesktopGoodVsyncLimit = 2;
        private const int DesktopOkVsyncLimit = 6;

        private const int DesktopVRGoodVsyncLimit = 2;
        private const int DesktopVROkVsyncLimit = 6;

        private const int MobileVRGoodVsyncLimit = 2;
        private const int MobileVROkVsyncLimit = 4;

        private const int MobileARGoodVsyncLimit = 2;
        private const int MobileAROkVsyncLimit = 6;

        public struct Input
        {
            public long materialCount;
            public long triangleCount;
        }

        public enum PerfClass
        {
            Good,
            Ok,
            Bad,
        }

        public static float DesktopFrameTimeEstimateSeconds(Input input)
        {
            // Only triangles count here; materials are ignored. Example: 3.8 million triangles
            // give 0.02 s, and DesktopVSyncCount turns that into ceil(0.02 × 60) = 2 intervals,
            // which grades Good.
            return input.triangleCount / 1.9e8f;
        }

        public static float DesktopVRFrameTimeEstimateSeconds(Input input)
        {
            return 2.0f * DesktopFrameTimeEstimateSeconds(input);
        }

        public static float MobileVRFrameTimeEstimateSeconds(Input input)
        {
            float materialLoad = input.materialCount / 120.0f;
            float triangleLoad = input.triangleCount / 150000.0f;
            // The heavier of the two loads decides. Dividing by 72 makes one unit of load exactly
            // one 72 Hz frame, so MobileVRVSyncCount comes out as the load rounded up: 300,000
            // triangles and 60 materials give max(0.5, 2) = 2 intervals.
            return Math.Max(materialLoad, triangleLoad) / MobileVRTargetFPS;
        }

        public static float MobileARFrameTimeEstimateSeconds(Input input)
        {
            // At 60 Hz this makes the AR vsync count the mobile VR load divided by three, rounded
            // up: a load of 2 gives 2 / 72 / 2.5 × 60 ≈ 0.67, so 1 interval.
            return MobileVRFrameTimeEstimateSeconds(input) / 2.5f;
        }

        public static int DesktopVSyncCount(Input input)
        {
            // The result is rounded up, so any nonzero time counts as at least one interval and an
            // empty model gives 0.
            return (int)Math.Ceiling(DesktopFrameTimeEstimateSeconds(input) * DesktopTargetFPS);
        }

        public static int DesktopVRVSyncCount(Input input)
        {
            return (int)Math.Ceiling(DesktopVRFrameTimeEstimateSeconds(input) * DesktopVRTargetFPS);
        }

        public static int MobileVRVSyncCount(Input input)
        {
            return (int)Math.Ceiling(MobileVRFrameTimeEstimateSeconds(input) * MobileVRTargetFPS);
        }

        public static int MobileARVSyncCount(Input input)
        {
            return (int)Math.Ceiling(MobileARFrameTimeEstimateSeconds(input) * MobileARTargetFPS);
        }

        /// <summary>
        /// Both limits are inclusive: with limits 2 and 6, a count of 2 grades Good, 3 grades Ok
        /// and 7 grades Bad.
        /// </summary>
        private static PerfClass PerfClassFunc(int vsyncCount, int goodLimit, int okLimit)
        {
            if (vsyncCount <= goodLimit)
            {
                return PerfClass.Good;
            }

            return vsyncCount <= okLimit ? PerfClass.Ok : PerfClass.Bad;
        }

        public static PerfClass DesktopPerfClass(Input input)
        {
            return PerfClassFunc(DesktopVSyncCount(input), DesktopGoodVsyncLimit, DesktopOkVsyncLimit);
        }

        public static PerfClass DesktopVRPerfClass(Input input)
        {
            return PerfClassFunc(DesktopVRVSyncCount(input), DesktopVRGoodVsyncLimit, DesktopVROkVsyncLimit);
        }

        public static PerfClass MobileVRPerfClass(Input input)
        {
            return PerfClassFunc(MobileVRVSyncCount(input), MobileVRGoodVsyncLimit, MobileVROkVsyncLimit);
        }

        public static PerfClass MobileARPerfClass(Input input)
        {
            return PerfClassFunc(MobileARVSyncCount(input), MobileARGoodVsyncLimit, MobileAROkVsyncLimit);
        }
    }
}
