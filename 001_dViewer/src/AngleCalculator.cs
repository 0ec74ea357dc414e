using System.Windows;

namespace d_Viewer
{
    /// <summary>
    /// 角度计算
    /// </summary>
    public static class AngleCalculator
    {
        /// <summary>
        /// 以 center 为原点，点 p 所在方向与水平向右方向的夹角（度，逆时针为正；屏幕坐标 Y 轴向下）
        /// </summary>
        public static double CalculateAngle(Point center, Point p)
        {
            // Screen Y grows downward, so dy is center minus p; a point straight above the center
            // gives 90.
            return Math.Atan2(center.Y - p.Y, p.X - center.X) * 180 / Math.PI;
        }
    }
}
