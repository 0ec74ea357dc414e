/*
 * Steps a map view through a list of points on a timer, from a small draggable window. The play
 * button switches between stopped and running. Each start resets the step counter, takes a
 * vertical or horizontal point list from the view model according to a toggle button, and starts
 * the timer. Each tick navigates to the next point until the list runs out, which stops playback
 * again. A slider sets the tick interval in seconds, and closing the window stops a running timer.
 */
using Mapsui.Geometries;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace d_Viewer
{
    /// <summary>
    /// AutoPlayDialog.xaml 的交互逻辑
    /// </summary>
    public partial class AutoPlayDialog : Window
    {
        /// <summary>
        /// True while the timer is stopped; ToggleState flips it after acting, so it must stay in
        /// step with the timer.
        /// </summary>
        private bool _stoped = true;
        private readonly DispatcherTimer _timer = new DispatcherTimer();
        private List<Mapsui.Geometries.Point> _navigatePoints = [];
        /// <summary>
        /// Index of the next point to visit, reset to zero on each start.
        /// </summary>
        private int _curStep;
        private MapPageViewModel _mapPageViewModel;

        public AutoPlayDialog(MapPageViewModel mapPageViewModel)
        {
            _mapPageViewModel = mapPageViewModel;
            DataContext = mapPageViewModel?.MainModel;
            InitializeComponent();
            _timer.Tick += Tick;
            Closing += AutoPlayDialog_Closing;
        }

        private void AutoPlayDialog_Closing(object? sender, CancelEventArgs e)
        {
            if (!_stoped)
            {
                _timer.Stop();
            }
        }

        private void Tick(object? sender, EventArgs e)
        {
            if (_curStep < _navigatePoints.Count)
            {
                // Post-increment: with 3 points, ticks visit indices 0, 1 and 2, and the fourth
                // tick stops playback.
                _mapPageViewModel.NavigateTo(_navigatePoints[_curStep++]);
            }
            else
            {
                ToggleState();
            }
        }

        private void ToggleState()
        {
            if (_stoped)
            {
                //置零curStep
                _curStep = 0;
                //计算路径点和启动定时器
                if (VerticalBtn.IsChecked ?? false)
                {
                    _navigatePoints = _mapPageViewModel.GetVNavigatePoints();
                }
                else
                {
                    _navigatePoints = _mapPageViewModel.GetHNavigatePoints();
                }
                _timer.Start();

                PlayBtn.SetResourceReference(ContentProperty, "Stop");
            }
            else
            {
                _timer.Stop();
                PlayBtn.SetResourceReference(ContentProperty, "Play");
            }
            _stoped = !_stoped;
        }

        private void PlayBtn_Click(object sender, RoutedEventArgs e)
        {
            ToggleState();
        }

        private void SpeedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is in seconds, so 0.5 gives a 500 ms tick.
            _timer.Interval = TimeSpan.FromSeconds(SpeedSlider.Value);
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => this.DragMove();

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => this.Close();
    }
}
