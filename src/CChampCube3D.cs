/*
 * A WPF control that shows a six-faced 3D model, textures its faces with images and spins it on
 * two axes. Initialized builds the model tree from the "MeshDuCube3D" resource, and Loaded
 * attaches that tree to the first Viewport3D found among the control's visual descendants. Images
 * can be set only after Initialized, because they replace materials on the cloned item group.
 * Rotation starts only through InitRotationAuto or the nDureeAnimation setter: each tick of an
 * animation clock copies an animated angle into the two group rotations, and when the clock ends a
 * new one is started while bAnimation is true.
 */
namespace wd160xaml {
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Media.Media3D;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;

    public class CChampCube3D : Control {
        /// <summary>
        /// Ratio between the two rotations: with the defaults, the main axis turns 360*5 = 1800
        /// degrees in 3500*5 = 17500 ms, while the secondary axis turns 1800/5 = 360 degrees
        /// backwards in the same time.
        /// </summary>
        private int m_nDifferentielDeVitesse = 5;

        private Model3DGroup m_clMainGroup = null;
        private Model3DGroup m_clItemGroup = null;
        private Brush m_clBrush = null;
        private int m_nDureeAnimation = 3500;
        private bool m_bAnimation = true;
        private double m_dOpacite = .8;

        private Viewport3D m_clMainViewport3D = null;

        private Model3DGroup m_clModelLights = null;

        private AnimationClock m_clAnimationClock=null;
        private DoubleAnimation m_clAnim = null;
        /// <summary>
        /// This rotation belongs to no model and serves only as the animation target;
        /// _OnStepAnimation reads its Angle.
        /// </summary>
        private AxisAngleRotation3D m_clRotation3DUnusedPourAnim = null;
        private RotateTransform3D m_clGroupRotateTransformY = null;
        private RotateTransform3D m_clGroupRotateTransform2 = null;

        private bool m_bVisibleWIN32 = true;
        private String m_sNomImage;
        public CHostPage m_clMainPage = null;

        public String  sValeur {
            get {
                return m_sNomImage;
            }

            set {
                m_sNomImage = value;
                // Setting the value only textures face 0.
                bSetImage(m_sNomImage, 0);
            } 
        }

        public bool bAnimation {
            get {
                return m_bAnimation;
            }

            set {
                m_bAnimation = value;
            } 
        }

        
        public double dOpacite {
            get {
                return m_dOpacite;
            }

            set {
                m_dOpacite = value;
            }
        }

        public bool bVisibleWIN32 {
            get {
                return m_bVisibleWIN32;
            }

            set {
                m_bVisibleWIN32 = value;
            }
        }

        public int nDureeAnimation {
            get {
                return m_nDureeAnimation;
            }

            set {
                m_nDureeAnimation = value;
                // The running clock is stopped and a new one started at once, so setting the
                // duration also starts rotation if it was not already running.
                _TermAnimation();
                _RotateModel();
            }
        }

        public CChampCube3D() {
            Initialized += _OnInitialized;
            Loaded += _OnLoaded;
        }

        public void Rebuild3D() {
        }

        public void InitRotationAuto() {
            _RotateModel();
        }
        
        public bool bSetImage(String sNomImage, int nIndice) {
		// Indices 0 to 5 match six faces; any other index, or an empty name, returns false with
		// nothing changed.
		if (sNomImage == "")
			return false;

		if (nIndice < 0)
			return false;

		if (nIndice >= 6)
			return false;
		
		
		BitmapImage myBitmapImage = new BitmapImage();
		myBitmapImage.BeginInit();
		// The name must be an absolute URI, because UriKind.Absolute is required here.
		myBitmapImage.UriSource = new System.Uri(sNomImage, UriKind.Absolute);
		myBitmapImage.EndInit();

            return _bSetImageFromBitmapImage(myBitmapImage, nIndice);
        }
        public bool bSetImageImgMem(System.IntPtr pBuffer, long nSize, int nIndice) {
		BitmapImage myBitmapImage = CWDXamlUtil.clGetImageFromWDBuffer(pBuffer, nSize);

		return (_bSetImageFromBitmapImage(myBitmapImage, nIndice));
	}

        protected bool _bSetImageFromBitmapImage(BitmapImage clBitmapImage, int nIndice) {
		if (nIndice < 0)
			return false;

		if (nIndice >= 6)
			return false;

		System.Windows.Controls.Image img = new System.Windows.Controls.Image();
		
		img.Source = clBitmapImage;
		VisualBrush r = new VisualBrush(img);
		// Opacity is read when the face is set, so a later change to dOpacite leaves existing
		// faces unchanged.
		r.Opacity = m_dOpacite; 
		
		MaterialGroup myMaterialGroup = new MaterialGroup();
		myMaterialGroup.Children.Add(new DiffuseMaterial(r));
		
		// m_clItemGroup is null until _InitModels has run, and the resource group must have a
		// GeometryModel3D at this index.
		GeometryModel3D model = (GeometryModel3D)m_clItemGroup.Children[nIndice];
		model.Material = myMaterialGroup;
		
		// Only the brush from the most recent call is kept.
		m_clBrush = r;
		
		return(true);

        }




        protected void _OnLoaded(object sender, EventArgs e) {
            _InitViewPort3D();
        }

        protected void _OnInitialized(object sender, EventArgs e) {
            _InitModels();
        }

        public void _InitViewPort3D() {
		// On recupère un Viewport3D dans le visual parent de ChampCube3D
		FrameworkElement par = this;
		XASSERT(par != null);
		// The search covers this control's visual children recursively, not its ancestors.
		FrameworkElement mainViewport = CWDXamlUtil.clFindViewport3D(par);
		XASSERTC (mainViewport != null, "_clFindViewport3D a renvoyé null");

		m_clMainViewport3D = mainViewport as Viewport3D;
		XASSERT(m_clMainViewport3D != null);
		
		ModelVisual3D myModelVisual3D = new ModelVisual3D();
		myModelVisual3D.Content = m_clMainGroup;
		m_clMainViewport3D.Children.Add(myModelVisual3D);
        }
        
        Vector3D _clGetAxeDeRotation() {
            return new Vector3D(0, 1, 1);
        }

        Vector3D _clGetAxeSecondaire() {
            return new Vector3D(1, 0, 1);
        }
        
	    public void _InitModels() {
		if (m_clMainGroup == null){
			m_clMainGroup = new Model3DGroup(); 
		} else {
			// A second call discards the old item group, and with it any images already set.
			m_clMainGroup.Children.Clear();	
		}

		Vector3D v = _clGetAxeDeRotation();
		// Both rotations start at angle 0 and are centred on the origin, so the model spins in
		// place.
		m_clGroupRotateTransformY = new RotateTransform3D(new AxisAngleRotation3D(v, 0), new Point3D(0, 0, 0));
        Vector3D v2 = _clGetAxeSecondaire();
		m_clGroupRotateTransform2 = new RotateTransform3D(new AxisAngleRotation3D(v2, 0), new Point3D(0, 0, 0));

        Transform3DCollection myTransform3DCollection = new Transform3DCollection();
        myTransform3DCollection.Add(m_clGroupRotateTransformY);
        myTransform3DCollection.Add(m_clGroupRotateTransform2);

        Transform3DGroup myTransformScaleGroup = new Transform3DGroup();
        myTransformScaleGroup.Children = myTransform3DCollection;
		m_clMainGroup.Transform = myTransformScaleGroup;
		
		
		m_clModelLights = new Model3DGroup();
		AmbientLight myAmbientLight = new AmbientLight(Colors.White);
		// The lights receive a clone of the transform group, so angle changes made on the original
		// rotations do not reach it.
		m_clModelLights.Transform = myTransformScaleGroup.Clone();
		m_clModelLights.Children.Add(myAmbientLight);

		m_clMainGroup.Children.Add(m_clModelLights);
		
		m_clItemGroup = _clGetMain3DGroup();
		m_clMainGroup.Children.Add (m_clItemGroup);
	}




        protected void _RotateModel() {
		// For example, a duration of 2000 gives 10000 ms for a 1800-degree sweep.
		int nMilliSecondes = m_nDureeAnimation * m_nDifferentielDeVitesse;
		m_clAnim = new DoubleAnimation();
		m_clAnim.From = 0;
		m_clAnim.To = (360 * m_nDifferentielDeVitesse);
		// With a null BeginTime the clock stays idle until its controller calls Begin.
		m_clAnim.BeginTime = null;
		m_clAnim.Duration = new TimeSpan(0, 0, 0, 0, nMilliSecondes);

		m_clAnimationClock = m_clAnim.CreateClock();
		
		m_clRotation3DUnusedPourAnim = new AxisAngleRotation3D();

		m_clRotation3DUnusedPourAnim.ApplyAnimationClock(AxisAngleRotation3D.AngleProperty, m_clAnimationClock);

		// Handlers are attached to each new clock and detached when that clock ends or is
		// terminated.
		m_clAnimationClock.CurrentTimeInvalidated += new EventHandler(_OnStepAnimation);
		m_clAnimationClock.Completed += new EventHandler(_OnRotateEnded);
		
		m_clAnimationClock.Controller.Begin();
        }

        protected void _OnRotateEnded(object sender, EventArgs args) {
	    
		XASSERT(sender != null);
		if (sender == null) {
			return;
		}

		Clock myClock = sender as Clock;

		XASSERT(myClock != null);
		// Events from clocks that have since been replaced are ignored.
		if (myClock != m_clAnimationClock) {
			return;
		}

		XASSERT(myClock == m_clAnimationClock);
		if (myClock == null) {
			return;
		}

		// Only a clock that finished normally and holds its end value restarts the cycle; a clock
		// stopped by _TermAnimation is not in the Filling state.
		if (myClock.CurrentState != ClockState.Filling) {
			return;
		}
		// A new delegate for the same method and instance compares equal, so this removes the
		// handler that was added earlier.
		myClock.Completed -= new EventHandler(_OnRotateEnded);
		myClock.CurrentTimeInvalidated -= new EventHandler(_OnStepAnimation);
		
		if (bAnimation) {
			_RotateModel();	
		}

	}
    
        protected void _TermAnimation() {
		if (m_clAnimationClock != null) {
			m_clAnimationClock.Controller.Stop();
			// Remove detaches the clock from the animated property after Stop.
			m_clAnimationClock.Controller.Remove();
			m_clAnimationClock.Completed -= new EventHandler(_OnRotateEnded);
			m_clAnimationClock.CurrentTimeInvalidated -= new EventHandler(_OnStepAnimation);
			m_clAnimationClock = null;
		}

		if (m_clAnim != null) {
			m_clAnim = null;
		}
    }

        protected void _OnStepAnimation(object sender, EventArgs args) {
		XASSERT(sender != null);
		if (sender == null) {
			return;
		}

		Clock myClock = sender as Clock;

		XASSERT(myClock != null);
		if (myClock != m_clAnimationClock) {
			return;
		}

		XASSERTC(myClock == m_clAnimationClock, "Clock Différentes !");
		if (myClock == null) {
			return;
		}

		AxisAngleRotation3D myRotation1 = m_clGroupRotateTransformY.Rotation as AxisAngleRotation3D;	
		AxisAngleRotation3D myRotation2 = m_clGroupRotateTransform2.Rotation as AxisAngleRotation3D;	

		// For example, at an animated angle of 900 the main rotation is 900 and the secondary is
		// -180.
		myRotation1.Angle = m_clRotation3DUnusedPourAnim.Angle;
		myRotation2.Angle = - m_clRotation3DUnusedPourAnim.Angle/m_nDifferentielDeVitesse;
		
	}
   
    		private Model3DGroup _clGetMain3DGroup() {
			Model3DGroup clGroup;
			try {
			// FindResource throws if the key is missing; in that case null is returned.
			clGroup = this.FindResource("MeshDuCube3D") as Model3DGroup;
			} catch (Exception e) {
				XASSERTC(false, e.Message);
				return null;
			}
			// The clone gives each control its own meshes, so per-face materials do not alter the
			// shared resource.
			return clGroup.Clone();
		}

        /// <summary>
        /// These checks do nothing, so only the explicit if tests after each call stop execution.
        /// </summary>
        private static void XASSERT(bool bCondition) {
        }

        private static void XASSERTC(bool bCondition, string sMessage) {
        }



    }
}
