/*
 * Keeps the rotated navigation map inside its canvas and turns clicks and drags into navigation
 * requests on the view model. While the control is loaded, each change to the rotate transform's
 * angle runs OnAngleChanged. That method recomputes the translate transform from the view model's
 * width, height and rotation angle. The mouse handlers pass the pointer position relative to
 * CanvasBorder to MapPageViewModel.NavigateTo.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace d_Viewer
{
    /// <summary>
    /// Interaction logic for NavigationMap.xaml
    /// </summary>
    public partial class NavigationMap : UserControl
    {
        public NavigationMap()
        {
            InitializeComponent();
            // The descriptor lets the control watch the Angle property on the existing rotate
            // transform.
            var angleDescriptor = DependencyPropertyDescriptor.FromProperty(RotateTransform.AngleProperty, typeof(RotateTransform));
            Loaded += (_, _) =>
            {
                angleDescriptor.AddValueChanged(rotate, OnAngleChanged);
                OnAngleChanged(this, EventArgs.Empty); // applies an angle set while unloaded
            };
            // Detaching on unload stops the descriptor from holding and calling this control after
            // it leaves the tree.
            Unloaded += (_, _) => angleDescriptor.RemoveValueChanged(rotate, OnAngleChanged);
        }

        private void OnAngleChanged(object? sender, EventArgs e)
        {
            var vm = DataContext as MapPageViewModel;
            if (vm == null)
            {
                return;
            }
            if (vm.NavigationMapWidth == null)
            {
                return;
            }

            var pointList = new List<Point>();
            // The width is padded by 120 and truncated to int, and the rotation pivots on the
            // centre of this padded box.
            int width = (int)(vm.NavigationMapWidth + 120);
            var trans = new RotateTransform(vm.MapRotateAngle, width / 2, vm.NavigationMapHeight.Value / 2);
            var p1 = trans.Transform(new Point(0, 0));
            pointList.Add(p1);
            var p2 = trans.Transform(new Point(width, 0));
            pointList.Add(p2);
            var p3 = trans.Transform(new Point(0, vm.NavigationMapHeight.Value));
            pointList.Add(p3);
            var p4 = trans.Transform(new Point(width, vm.NavigationMapHeight.Value));
            pointList.Add(p4);

            // Example: padded width 220, height 100 and angle 90 give corners spanning x from 60
            // to 160 and y from -60 to 160.
            var minX = pointList.Min(p => p.X);
            var minY = pointList.Min(p => p.Y);
            var maxX = pointList.Max(p => p.X);
            var maxY = pointList.Max(p => p.Y);

            var rect = new Rect(minX, minY, maxX - minX, maxY - minY);
            // Only negative edges are shifted. In the example, translate becomes (0, 60), so the
            // top of the rotated box lands at zero.
            translate.X = rect.Left < 0 ? -rect.Left : 0;
            translate.Y = rect.Top < 0 ? -rect.Top : 0;
        }

        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            NavigateToMousePos(e);
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            // Holding the left button while moving keeps navigating as the pointer moves.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                NavigateToMousePos(e);
            }
        }

        private void NavigateToMousePos(MouseEventArgs e)
        {
            var vm = DataContext as MapPageViewModel;
            if (vm == null)
            {
                return;
            }

            // The position is taken relative to CanvasBorder, and that point is what NavigateTo
            // receives.
            var p = e.GetPosition(CanvasBorder);
            vm.NavigateTo(p);
        }
    }
}
