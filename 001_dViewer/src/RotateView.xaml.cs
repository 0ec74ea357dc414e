using System.Windows;
using System.Windows.Input;

namespace d_Viewer
{
    /// <summary>
    /// MapView 구성 컨트롤 Roate 역할을 수행.
    /// 영상(슬라이드) 회전각도를 출력.
    /// 영상(슬라이드) 회전각도를 변경할 수 있음.
    /// </summary>
    public partial class RotateView
    {
        /// <summary>
        /// Initializes the XAML-defined parts, including RCanvas, which the mouse handlers measure
        /// against.
        /// </summary>
        public RotateView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns the selected page. With none selected, it selects the first page that has a
        /// SlideSource, skipping null entries. Returns null if no page has one.
        /// </summary>
        private static MapPageViewModel? EnsureSelectedPageViewModelItem(MainWindowViewModel model)
        {
            if (model.SelectedPageViewModelItem is not null)
            {
                return model.SelectedPageViewModelItem;
            }

            foreach (MapPageViewModel pageViewModel in model.MapPageViewModelItems)
            {
                if (pageViewModel?.SlideSource is not null)
                {
                    model.SelectedPageViewModelItem = pageViewModel;
                    // Picking a page here also sets its RotateIsOpen.
                    pageViewModel.RotateIsOpen = true;
                    return pageViewModel;
                }
            }

            return null;
        }

        /// <summary>
        /// 현재 마우스 좌표 위치에 따른 아크탄젠트 각도
        /// </summary>
        /// <param name="mousePos"></param>
        private void RotateTo(Point mousePos)
        {
            if (DataContext is MainWindowViewModel model)
            {
                MapPageViewModel? selectedPage = EnsureSelectedPageViewModelItem(model);
                // A selected page without a slide is left unchanged.
                if (selectedPage?.SlideSource is null)
                {
                    return;
                }

                // The angle is taken around the canvas centre, so it depends on the canvas's
                // current rendered size.
                double angle = -AngleCalculator.CalculateAngle(
                    new Point(RCanvas.ActualWidth / 2, RCanvas.ActualHeight / 2), mousePos)
                    + 90;

                // A single wrap makes any result down to -360 non-negative, e.g. -45 becomes 315.
                if (angle < 0)
                {
                    angle += 360;
                }

                selectedPage.MapRotateAngle = angle;
            }
        }

        /// <summary>
        /// 마우스 필드 이동에 따른 각도 판정.
        /// 영상(슬라이드) 조정 각도값을 변경.
        /// 좌->우 하단 클릭일경우 ex)135도.
        /// 우->좌 하단 클릭일경우 ex)225도.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Rotation only follows the pointer while the left button is held.
                RotateTo(e.GetPosition(RCanvas));
            }
        }

        /// <summary>
        /// 마우스 버튼부분을 눌렀을 경우 현재 위치를 판정
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A single click sets the angle without needing a drag.
            RotateTo(e.GetPosition(RCanvas));
        }

        /// <summary>
        /// 좌측 방향 버튼 이벤트 핸들러
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LeftBtn_Click(object sender, RoutedEventArgs e)
        {
            RotateTo(270);
        }

        /// <summary>
        /// 위로 향하는 화살표 방향 버튼 이벤트 핸들러
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TopBtn_Click(object sender, RoutedEventArgs e)
        {
            RotateTo(0);
        }

        /// <summary>
        /// 우측 방향 버튼 이벤트 핸들러
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RightBtn_Click(object sender, RoutedEventArgs e)
        {
            RotateTo(90);
        }

        /// <summary>
        /// 아래로 향하는 화살표 방향 버튼 이벤트 핸들러
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BottomBtn_Click(object sender, RoutedEventArgs e)
        {
            RotateTo(180);
        }

        /// <summary>
        /// 방향 버튼 클릭에 따른 이동 각도를 처리
        /// </summary>
        /// <param name="angle"></param>
        private void RotateTo(double angle)
        {
            // Unlike the mouse path, this never selects a page itself, so with nothing selected
            // the click does nothing. The value is stored unwrapped.
            if (DataContext is MainWindowViewModel model)
            {
                if (model.SelectedPageViewModelItem is not null)
                {
                    model.SelectedPageViewModelItem.MapRotateAngle = angle;
                }
            }
        }

        /// <summary>
        /// 각도 플러스(+) 버튼을 눌렀을 경우 처리(5도 변경)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel model)
            {
                if (model.SelectedPageViewModelItem is not null)
                {
                    double angle = model.SelectedPageViewModelItem.MapRotateAngle + 5;

                    // One subtraction wraps a start in [0, 360) back into range, e.g. 355 + 5 =
                    // 360 becomes 0.
                    if (angle >= 360)
                    {
                        angle -= 360;
                    }

                    model.SelectedPageViewModelItem.MapRotateAngle = angle;
                }
            }
        }

        /// <summary>
        /// 각도 마이너스(-) 버튼을 눌렀을 경우 처리(5도 변경)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MinBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel model)
            {
                if (model.SelectedPageViewModelItem is not null)
                {
                    double angle = model.SelectedPageViewModelItem.MapRotateAngle - 5;

                    // One addition wraps 0 - 5 = -5 to 355.
                    if (angle < 0)
                    {
                        angle += 360;
                    }

                    model.SelectedPageViewModelItem.MapRotateAngle = angle;
                }
            }
        }
    }
}
