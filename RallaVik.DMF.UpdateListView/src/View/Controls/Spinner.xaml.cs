/*
 * Rotates MainCanvas in an endless one-second cycle while the control is both loaded and visible,
 * and resets the rotation to zero when it becomes hidden. Spinner_Loaded sets a flag that gates
 * the visibility handler, so visibility changes before loading are ignored. _isAnimating stops a
 * second start from layering a new animation on top of the running one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RallaVik.DMF.UpdateListView.View.Controls
{
    /// <summary>
    /// Spinner.xaml の相互作用ロジック
    /// </summary>
    public partial class Spinner
    {
        public Spinner()
        {
            InitializeComponent();
        }

        private bool _canvasLoaded;

        private bool _isAnimating;

        private void StartAnimation()
        {
            if (_isAnimating) return;
            _isAnimating = true;
            // A fresh RotateTransform is installed on every start, so the animation always begins
            // from angle 0.
            var centralRotater = new RotateTransform(0, 0.5, 0.5);
            MainCanvas.RenderTransform = centralRotater;
            var sec300 = TimeSpan.FromSeconds(300);
            var sec1 = TimeSpan.FromSeconds(1);
            // Within each one-second cycle the angle eases along the spline to 325 degrees at 700
            // ms, then rises linearly to 359 at 1 s, and RepeatBehavior.Forever restarts the
            // cycle.
            centralRotater.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimationUsingKeyFrames
            {
                KeyFrames = new DoubleKeyFrameCollection
                {
                    new LinearDoubleKeyFrame(60, KeyTime.FromTimeSpan(sec300)),
                    new SplineDoubleKeyFrame(325, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(700)),
                        new KeySpline(0.58, 1, 0.89, 1)),
                    new LinearDoubleKeyFrame(359, KeyTime.FromTimeSpan(sec1))
                },
                RepeatBehavior = RepeatBehavior.Forever,
                Duration = sec1,
                AutoReverse = false,
                IsCumulative = false,
                IsAdditive = false,
                FillBehavior = FillBehavior.HoldEnd
            });
        }

        private void StopAnimation()
        {
            // Replacing the transform discards the animated one, returning the canvas to angle 0;
            // clearing _isAnimating lets StartAnimation run again.
            MainCanvas.RenderTransform = new RotateTransform(0, 0.5, 0.5);
            _isAnimating = false;
        }

        private void Spinner_Loaded(object sender, RoutedEventArgs e)
        {
            _canvasLoaded = true;
            // If the control loads while hidden, the start is left to Spinner_OnIsVisibleChanged.
            if (!IsVisible) return;
            StartAnimation();
        }

        private void Spinner_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Before Loaded, changes are ignored; Spinner_Loaded checks IsVisible itself.
            if (!_canvasLoaded) return;
            // A new value that is false or not a bool is treated as hidden.
            if (!(e.NewValue is bool isVisible) || !isVisible)
            {
                StopAnimation();
                return;
            }

            StartAnimation();
        }
    }
}
