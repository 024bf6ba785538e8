/*
 * Shows a six-coloured cube in a Viewport3D that spins about its vertical axis every 4 s while
 * circling the origin in the XZ plane every 8 s, and can export one 8-second loop as an AVI.
 * CreateCube builds the faces, chains one rotation and two translations, binds each to its own
 * AnimationClock and stops them. The three clock fields are then shared by the Start and Stop
 * handlers and by SaveAsAvi. Export moves the clocks by seeking rather than in real time: at each
 * frame time it seeks all three clocks, renders canvas cvs1 to a temporary PNG through the
 * SaveImage extension and appends that image to the AVI stream.
 */
using System;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using AviFile;

using Microsoft.Win32;

namespace Example05_3DAnimation01
{
    public partial class MainWindow : Window
    {
        // 球面の半径
        private const double RADIUS = 10;
        // 1周期は4秒
        private const double ROTATION_TIME = 4;
        // 移動は楕円なので2周期は8秒
        private const double ORBIT_TIME = 8;

        /// <summary>
        /// All three clocks are created in CreateCube, so they are null until the constructor has
        /// run.
        /// </summary>
        private AnimationClock _clockSR;  // Rotateアニメ用Clock
        private AnimationClock _clockTrX; // Translateアニメ用Clock
        private AnimationClock _clockTrZ; // Translateアニメ用Clock

        public MainWindow()
        {
            // Must come first, because CreateCube adds the cube to myViewport, which only exists
            // once the XAML has been loaded.
            InitializeComponent();
            InitializeWindow();
        }

        void btnAvi_Click(object sender, RoutedEventArgs e)
        {
            string path = GetAviFilePath();
            
            // An empty path means the dialog was cancelled. SaveAsAvi runs on the UI thread, so
            // the window is blocked until every frame is written and the message appears.
            if (0 < path.Length){
                SaveAsAvi(path);
                MessageBox.Show("OK");
            }
        }

        void btnStart_Click(object sender, RoutedEventArgs e)
        {
            // Begin restarts each clock from time zero, so Start after Stop replays from the
            // initial pose rather than resuming.
            _clockSR.Controller.Begin();
            _clockTrX.Controller.Begin();
            _clockTrZ.Controller.Begin();
        }

        void btnStop_Click(object sender, RoutedEventArgs e)
        {
            _clockSR.Controller.Stop();
            _clockTrX.Controller.Stop();
            _clockTrZ.Controller.Stop();
        }

        /// <summary>
        ///  Model3D(Cube面)を作成
        /// </summary>
        private GeometryModel3D GModel3D(Brush brush, Point3DCollection vp3col)
        {
            MeshGeometry3D geomet3D = new MeshGeometry3D();
            geomet3D.Positions = vp3col;
            // Splits the quad along the diagonal from vertex 0 to vertex 2. Only Material is set,
            // with no BackMaterial, so each triangle shows only from the side its winding makes
            // the front.
            geomet3D.TriangleIndices = new Int32Collection( new int[]{0,1,2,0,2,3} );
            // Maps the whole brush onto the face. This makes no visible difference with solid
            // colours but matters if an image brush is passed.
            geomet3D.TextureCoordinates = new PointCollection(new Point[] {
                new Point(0, 0), new Point(0, 1),new Point(1, 1),new Point(1, 0)} );
            return new GeometryModel3D { Geometry = geomet3D, Material = new DiffuseMaterial(brush) };
        }

        private string GetAviFilePath()
        {
            var dialog = new SaveFileDialog();

            dialog.Filter = "aviファイル|*.avi;*.avi";

            var result = string.Empty;

            // ShowDialog returns a nullable bool, so comparing with true also treats null as a
            // cancel.
            if (dialog.ShowDialog() == true)
            {
                result = dialog.FileName;
            }

            return result;
        }

        /// <summary>
        ///  Cube生成
        /// </summary>
        private void CreateCube()
        {
            //Cubeの面の座標を生成
            Point3DCollection[] point3Dcollections = new Point3DCollection[6];
            // The faces are y=-1, y=1, x=-1, x=1, z=-1 and z=1 in that order. Each face lists its
            // corners so the normal points outward; for face 0, (0,0,2)×(-2,0,2) gives (0,-4,0).
            point3Dcollections[0] = (Point3DCollection)new Point3DCollectionConverter().ConvertFromString("1,-1,-1 1,-1,1 -1,-1,1 -1,-1,-1");
            point3Dcollections[1] = (Point3DCollection)new Point3DCollectionConverter().ConvertFromString("-1,1,-1 -1,1,1 1,1,1 1,1,-1");
            point3Dcollections[2] = (Point3DCollection)new Point3DCollectionConverter().ConvertFromString("-1,1,-1 -1,-1,-1 -1,-1,1 -1,1,1");
            point3Dcollections[3] = (Point3DCollection)new Point3DCollectionConverter().ConvertFromString("1,1,1 1,-1,1 1,-1,-1 1,1,-1");
            point3Dcollections[4] = (Point3DCollection)new Point3DCollectionConverter().ConvertFromString("1,1,-1 1,-1,-1 -1,-1,-1 -1,1,-1");
            point3Dcollections[5] = (Point3DCollection)new Point3DCollectionConverter().ConvertFromString("-1,1,1 -1,-1,1 1,-1,1 1,1,1");
            // 6種類の色を生成(Cubeが硝子の張りぼてに見えないように)
            Color[] colors = { Colors.Yellow, Colors.ForestGreen, Colors.MediumVioletRed, Colors.DodgerBlue, Colors.Chocolate, Colors.Red };

            Model3DGroup group = new Model3DGroup();
            // colors[i] pairs with face i, so both arrays must stay six long and in step.
            for (int i = 0; i < 6; i++)
            {
                // Model3D(Cube面)を生成
                group.Children.Add(GModel3D(new SolidColorBrush(colors[i]), point3Dcollections[i]));
            }

            //Model3DGroupをModelUIElement3Dの子要素として追加
            ModelUIElement3D mm3d = new ModelUIElement3D();
            mm3d.Model = group;
            //変換の初期化
            Transform3DGroup tf3dg = new Transform3DGroup();
            // The children apply in the order they are added: rotation first, then the X and Z
            // offsets. The cube therefore spins about its own centre before being moved, instead
            // of swinging around the world origin.
            mm3d.Transform = tf3dg;

            //--- アニメーション設定 ---//

            // 回転アニメ
            AxisAngleRotation3D axisangle = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
            tf3dg.Children.Add(new RotateTransform3D(axisangle));
            // アニメーション値は角度 0→360    アニメーション時間は四秒
            DoubleAnimation rotateAnime = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(ROTATION_TIME)));
            rotateAnime.RepeatBehavior = RepeatBehavior.Forever;
            _clockSR = rotateAnime.CreateClock();
            axisangle.ApplyAnimationClock(AxisAngleRotation3D.AngleProperty, this._clockSR);
            // Stopping right after the clock is applied keeps the cube at angle 0 and offset 0
            // until Start is pressed.
            _clockSR.Controller.Stop();


            // 楕円のパスの定義  半径RADIUS、はじめのポジションは0,0
            EllipseGeometry ellip = new EllipseGeometry(new Point(0.0, 0.0), RADIUS, RADIUS);

            // 座標変換 Translate 横軸移動  ※2次元画面の横軸ではなく、3Dモデルの向きにある軸  
            TranslateTransform3D translateX = new TranslateTransform3D();
            tf3dg.Children.Add(translateX);
            // 楕円の座標がアニメーション時間内に移動した時の座標を順次、代入　横軸移動はパスのリストを0番目の値で使用。　アニメーション時間を8秒として2周する。
            DoubleAnimationUsingPath translateXAnime = new DoubleAnimationUsingPath();
            translateXAnime.Duration = new Duration(TimeSpan.FromSeconds(ORBIT_TIME));
            // Over ORBIT_TIME (8 s) the path is traced once, so the orbit takes 8 s while the spin
            // takes 4 s, giving two turns per lap.
            translateXAnime.PathGeometry = PathGeometry.CreateFromGeometry(ellip);
            // The path's X coordinate drives OffsetX and its Y coordinate drives OffsetZ below, so
            // the radius-10 circle lies in the horizontal XZ plane.
            translateXAnime.Source = PathAnimationSource.X;
            translateXAnime.RepeatBehavior = RepeatBehavior.Forever;
            _clockTrX = translateXAnime.CreateClock();
            translateX.ApplyAnimationClock(TranslateTransform3D.OffsetXProperty, this._clockTrX);
            _clockTrX.Controller.Stop();




            // 座標変換 Translate 奥行き軸移動  ※2次元画面の軸ではなく、3Dモデルの向きにある軸  
            TranslateTransform3D translateZ = new TranslateTransform3D();
            tf3dg.Children.Add(translateZ);
            // 楕円の座標がアニメーション時間内に移動した時の座標を順次、代入　奥行き軸移動はパスのリストを1番目の値で使用。　アニメーション時間を8秒として2周する。
            DoubleAnimationUsingPath translateZAnime = new DoubleAnimationUsingPath();
            translateZAnime.Duration = new Duration(TimeSpan.FromSeconds(ORBIT_TIME));
            translateZAnime.PathGeometry = PathGeometry.CreateFromGeometry(ellip);
            translateZAnime.Source = PathAnimationSource.Y;
            translateZAnime.RepeatBehavior = RepeatBehavior.Forever;
            _clockTrZ = translateZAnime.CreateClock();
            translateZ.ApplyAnimationClock(TranslateTransform3D.OffsetZProperty, this._clockTrZ);
            _clockTrZ.Controller.Stop();

            // 3Dの世界にCubeを表示させるためにViewport3DのChildrenにModelUIElement3Dを追加
            myViewport.Children.Add(mm3d);
        }

        private void InitializeWindow()
        {

            //Viewport3DのChildrenに３Ｄモデルを作成
            CreateCube();


        }

        private void SaveAsAvi(string filepath)
        {

            int fps = 48; // 1秒あたりのフレーム数
            // 48 fps times ORBIT_TIME (8 s) gives 384 frames, sampled at t = 0, 1/48, ... 383/48, so
            // the last frame stops just short of 8 s and the loop wraps cleanly.
            int N = (int)(fps * ORBIT_TIME); // 全フレーム数
            var timeRange = Enumerable.Range(0, N).Select(t => (double)t / fps); // 0~8秒

            var aviManager = new AviManager(filepath, false);
            VideoStream videoStream = null;

            var tempFilePath = "frame.png";
            // All three clocks are seeked to the same time. SeekAlignedToLastTick applies the seek
            // at once, without waiting for the next tick, so the rendered frame reflects this
            // time.
            foreach (var time in timeRange)
            {
                // Setting current time for the animation clocks
                // Note: The Animation time parameter can also be set as combination of
                // clock.CurrentTime or clock.CurrentProgress.

                _clockSR.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(time), TimeSeekOrigin.BeginTime);
                _clockTrX.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(time), TimeSeekOrigin.BeginTime);
                _clockTrZ.Controller.SeekAlignedToLastTick(TimeSpan.FromSeconds(time), TimeSeekOrigin.BeginTime);
                        
                // Necessary. I don't know why.
                cvs1.UpdateLayout();


                // frame.png is relative to the working directory and is overwritten on every
                // frame.
                cvs1.SaveImage(tempFilePath);

                var bitmap = new System.Drawing.Bitmap(tempFilePath);

                // The first bitmap goes to AddVideoStream and every later one goes to AddFrame, so
                // each of the frames is passed exactly once.
                if (videoStream == null)
                {
                
                    videoStream = aviManager.AddVideoStream(true, fps, bitmap);
                }
                else
                    videoStream.AddFrame(bitmap);

                // A System.Drawing.Bitmap loaded from a file keeps that file locked. Disposing it
                // here lets the next SaveImage overwrite frame.png.
                bitmap.Dispose();
            }

            aviManager.Close();
            // The clocks are stopped after export even if they were running before, which leaves
            // the cube back at rest.
            _clockSR.Controller.Stop();
            _clockTrX.Controller.Stop();
            _clockTrZ.Controller.Stop();
            System.IO.File.Delete(tempFilePath);
        }

    }

    public static class CanvasExtension
    {
        /// <summary>
        /// Renders the canvas at its current on-screen size into a bitmap and writes it to path.
        /// PNG is used when no encoder is given.
        /// </summary>
        public static void SaveImage(this Canvas canvas, string path, BitmapEncoder encoder = null)
        {
            var size = new Size(canvas.ActualWidth, canvas.ActualHeight);
            canvas.Measure(size);
            // Arranging at the origin keeps the canvas's offset inside its parent from shifting
            // the rendered picture.
            canvas.Arrange(new Rect(size));

            // At 96 dpi one device-independent unit is one pixel, so a 640×480 canvas gives a
            // 640×480 image. Fractional sizes are truncated by the int cast.
            var bitmap = new RenderTargetBitmap(
                (int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(canvas);

            using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Create))
            {

                encoder = encoder ?? new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                encoder.Save(stream);
            }
            
        }


    }
}
