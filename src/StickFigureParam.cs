/*
 * Value type grouping posture quality, WPF points and head size; copies of the struct share one
 * Points list.
 */
using System.Windows;
using System.Collections.Generic;

namespace PostureMonitor
{
    public struct StickFigureParam
    {
        public double PostureQuality;
        public List<Point> Points;
        public double HeadSize;
    }
}
