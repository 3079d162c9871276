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

    public class CWDListBox3DItem : DispatcherObject {
        private CChampListe3D m_clChampListeParent;
        private String m_sNomImageSrc;
        public System.IntPtr m_pBufferImage;
        public long m_nTailleImage;
	private BitmapImage m_clImageFromMemBuffer;
        private String m_sLibelle;
        private bool m_bSelected = false;
        private double m_dRatio = 1;
        private Brush m_clBrush;
        Model3DGroup m_clItemGroup = null;
        private double m_dAgrandissementElemSelect = 1.33;
        ScaleTransform3D m_clGroupScaleTransform = null;
        TranslateTransform3D m_clGroupTranslateTransform = null;
        RotateTransform3D m_clGroupRotateTransformY = null;
        public RotateTransform3D m_clGroupRotate2 = null;
        public double m_dAngleY;
        Vector3D m_clScaleInitial;
        Vector3D m_clScale;
	private System.Windows.Controls.MediaElement m_clFrontVideoDrawing = new System.Windows.Controls.MediaElement();


	public Model3DGroup clItemGroup {
		get { return m_clItemGroup; } 
	}

        public String sNomImageSrc {
            get {
                return m_sNomImageSrc;
            }

            set {
                m_sNomImageSrc = value;
            }
        }

        public String sLibelle {
            get {
                return m_sLibelle;
            }

            set {
                m_sLibelle = value;
            }
        }

        public double bAngleY {
            get {
                return m_dAngleY;
            }

            set {
                m_dAngleY = value;
		}
	}

        public bool bSelected {
            get {
                return m_bSelected;
            }

            set {
                m_bSelected = value;

                if (m_bSelected) {
                    m_clBrush.Opacity = 1;
                    Vector3D vectorPlusGrand = m_clScale * m_dAgrandissementElemSelect;
                    m_clGroupScaleTransform.ScaleX = vectorPlusGrand.X;
                    m_clGroupScaleTransform.ScaleY = vectorPlusGrand.Y;
                    m_clGroupScaleTransform.ScaleZ = vectorPlusGrand.Z;
                } else {
                    m_clBrush.Opacity = m_clChampListeParent.dOpacite;
                    m_clGroupScaleTransform.ScaleX = m_clScale.X;
                    m_clGroupScaleTransform.ScaleY = m_clScale.Y;
                    m_clGroupScaleTransform.ScaleZ = m_clScale.Z;
                }
            }
        }

        public CWDListBox3DItem(CChampListe3D clChampListeParent) {
            m_clChampListeParent = clChampListeParent;
        }

        public void Init(System.IntPtr pBuffer, long nSize) {
            m_clItemGroup = _clGetMain3DGroup();
            if (nSize > 0) {
                m_clImageFromMemBuffer = CWDXamlUtil.clGetImageFromWDBuffer(pBuffer, nSize);
            }
        }

        public void SimuleSelectionPourAutoZoom(bool bSimuleZoom) {
            if (m_bSelected || bSimuleZoom) {
                Vector3D vectorPlusGrand = m_clScale * m_dAgrandissementElemSelect;
                m_clGroupScaleTransform.ScaleX = vectorPlusGrand.X;
                m_clGroupScaleTransform.ScaleY = vectorPlusGrand.Y;
                m_clGroupScaleTransform.ScaleZ = vectorPlusGrand.Z;
            } else {
                m_clGroupScaleTransform.ScaleX = m_clScale.X;
                m_clGroupScaleTransform.ScaleY = m_clScale.Y;
                m_clGroupScaleTransform.ScaleZ = m_clScale.Z;
            }
        }

        public void bInitTexture() {
            if (m_clImageFromMemBuffer != null) {
                _bInitTextureImageFromBI(m_clImageFromMemBuffer);
            } else if (sNomImageSrc == "") {
                _bInitTextureCouleur();
            } else {
                try {
                    _bInitTextureImage();
                } catch (Exception ex) {
                    XASSERTC(false, ex.Message.ToString());
                    _bInitTextureCouleur();
                }
            }
        }


public void SetOpacicte(double dOpacite){
    if (!m_bSelected)
        m_clBrush.Opacity = dOpacite;
}

        private bool _bInitTextureCouleur() {

            SolidColorBrush r = new SolidColorBrush(Color.FromRgb(127, 127, 127));
            r.Opacity = m_clChampListeParent.dOpacite;

            MaterialGroup myMaterialGroup = new MaterialGroup();
            myMaterialGroup.Children.Add(new DiffuseMaterial(r));

            GeometryModel3D model = (GeometryModel3D)m_clItemGroup.Children[0];
            model.Material = myMaterialGroup;

            m_clBrush = r;

            m_dRatio = 1;
            return true;
        }

        unsafe protected bool _bInitTextureImageFromWD(System.IntPtr pBuffer, long nSize) {
            byte* pBufImg = (byte*)pBuffer;
            System.Windows.Controls.Image img = new System.Windows.Controls.Image();

            System.IO.UnmanagedMemoryStream strImage = new System.IO.UnmanagedMemoryStream(pBufImg, nSize, nSize, System.IO.FileAccess.Read);
            BitmapImage myBitmapImage = new BitmapImage();
            myBitmapImage.BeginInit();
            myBitmapImage.StreamSource = strImage;
            myBitmapImage.EndInit();

            img.Source = myBitmapImage;
            if (myBitmapImage.Height != 0) {
                SetRatio(myBitmapImage.Height / myBitmapImage.Width);
            } else {
                SetRatio(1);
            }

            VisualBrush r = new VisualBrush(img);
            r.Opacity = m_clChampListeParent.dOpacite;

            MaterialGroup myMaterialGroup = new MaterialGroup();
            myMaterialGroup.Children.Add(new DiffuseMaterial(r));

            GeometryModel3D model = (GeometryModel3D)m_clItemGroup.Children[0];
            model.Material = myMaterialGroup;

            m_clBrush = r;

            return (true);
        }
       
	protected bool _bInitTextureImage() {
            if (sNomImageSrc == "")
                return false;

            System.Windows.Controls.Image img = new System.Windows.Controls.Image();

			BitmapImage myBitmapImage = new BitmapImage();
            myBitmapImage.BeginInit();
			myBitmapImage.UriSource = new System.Uri(sNomImageSrc, UriKind.Absolute);
			myBitmapImage.EndInit();

            img.Source = myBitmapImage;
			if (myBitmapImage.Width != 0) {
            	SetRatio(myBitmapImage.Height / myBitmapImage.Width);
			} else{
				SetRatio(1);
			}
		
            VisualBrush r = new VisualBrush(img);
            r.Opacity = m_clChampListeParent.dOpacite; 

            MaterialGroup myMaterialGroup = new MaterialGroup();
            myMaterialGroup.Children.Add(new DiffuseMaterial(r));

            GeometryModel3D model = (GeometryModel3D)m_clItemGroup.Children[0];
            model.Material = myMaterialGroup;

            m_clBrush = r;

            return(true);
        }
        
        protected bool _bInitTextureImageFromBI(BitmapImage clBitmapImage) {
        	System.Windows.Controls.Image img = new System.Windows.Controls.Image();

            
            img.Source = clBitmapImage;
			if (clBitmapImage.Width != 0) {
            	SetRatio(clBitmapImage.Height / clBitmapImage.Width);
			} else{
				SetRatio(1);
			}
		
            VisualBrush r = new VisualBrush(img);
            r.Opacity = m_clChampListeParent.dOpacite; 

            MaterialGroup myMaterialGroup = new MaterialGroup();
            myMaterialGroup.Children.Add(new DiffuseMaterial(r));

            GeometryModel3D model = (GeometryModel3D)m_clItemGroup.Children[0];
            model.Material = myMaterialGroup;

            m_clBrush = r;
            
            return(true);
        }

        protected void SetRatio(double dRatio) {
            m_dRatio = dRatio;
            if (m_clGroupScaleTransform != null) {
                double d1 = Math.Sqrt (m_dRatio);
                double d2 = 1 / d1;
                m_clGroupScaleTransform.ScaleX = m_clScaleInitial.X *d2;
                m_clGroupScaleTransform.ScaleY = m_clScaleInitial.Y * d1;
                m_clScale = new Vector3D(m_clGroupScaleTransform.ScaleX, m_clGroupScaleTransform.ScaleY, m_clScale.Z);
            }
        }

        public void SetToDefaultPosition(Vector3D clScale, Vector3D clTranslate, Vector3D clAxeRotateY, double dAngle) {
            m_dAngleY = dAngle;
            m_clScaleInitial = clScale;
            double d1 = Math.Sqrt(m_dRatio);
            double d2 = 1 / d1;
            m_clScale = new Vector3D(m_clScaleInitial.X * d2, m_clScaleInitial.Y * d1, clScale.Z);
            m_clGroupScaleTransform = new ScaleTransform3D(m_clScale);
            m_clGroupTranslateTransform = new TranslateTransform3D(clTranslate);
            m_clGroupRotateTransformY = new RotateTransform3D(new AxisAngleRotation3D(clAxeRotateY, dAngle));
            // Create a TransformGroup to contain the array of Transforms.
            Transform3DCollection myTransform3DCollection = new Transform3DCollection();
            myTransform3DCollection.Add(m_clGroupScaleTransform);
            myTransform3DCollection.Add(m_clGroupRotateTransformY);
            myTransform3DCollection.Add(m_clGroupTranslateTransform);

            Transform3DGroup myTransformScaleGroup = new Transform3DGroup();
            myTransformScaleGroup.Children = myTransform3DCollection;

            if (m_clChampListeParent.m_bItemFaceUser) {
                Point3D point3d = new Point3D(0, 0, 0);
                Point3D transformedPoint3D = myTransformScaleGroup.Transform(point3d);
                m_clGroupRotate2 = new RotateTransform3D(new AxisAngleRotation3D(clAxeRotateY, -dAngle), transformedPoint3D);
                myTransform3DCollection.Add(m_clGroupRotate2);
            }

            m_clItemGroup.Transform = myTransformScaleGroup;
        }

        private Model3DGroup _clGetMain3DGroup() {
                        XASSERT (m_clChampListeParent != null);
            Model3DGroup clGroup;
            try {
                clGroup = m_clChampListeParent.FindResource("MeshDeBasePourItem3D") as Model3DGroup;
            } catch (Exception e) {
                XASSERTC(false, e.Message.ToString());
                return null;
            }
            return clGroup.Clone();
        }

        private static void XASSERT(bool bCOndition) {
        }

        private static void XASSERTC(bool bCOndition, string sMessage) {
        }
    }





    public class CChampCube3D : Control {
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
		if (sNomImage == "")
			return false;

		if (nIndice < 0)
			return false;

		if (nIndice >= 6)
			return false;
		
		
		BitmapImage myBitmapImage = new BitmapImage();
		myBitmapImage.BeginInit();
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
		r.Opacity = m_dOpacite; 
		
		MaterialGroup myMaterialGroup = new MaterialGroup();
		myMaterialGroup.Children.Add(new DiffuseMaterial(r));
		
		GeometryModel3D model = (GeometryModel3D)m_clItemGroup.Children[nIndice];
		model.Material = myMaterialGroup;
		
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
		FrameworkElement mainViewport = CWDXamlUtil.clFindViewport3D(par);
		XASSERTC (mainViewport != null, "_clFindViewport3D a renvoyé null");

		m_clMainViewport3D = mainViewport as Viewport3D;
		XASSERT(m_clMainViewport3D != null);
		
		ModelVisual3D myModelVisual3D = new ModelVisual3D();
		myModelVisual3D.Content = m_clMainGroup;
		m_clMainViewport3D.Children.Add(myModelVisual3D);
        }
        
        Vector3D _clGetAxeDeRotation() {
            Vector3D sAxe = new Vector3D (0, 1, 1);
            return	sAxe;
        }

        Vector3D _clGetAxeSecondaire() {
            Vector3D sAxe = new Vector3D(1, 0, 1 );
            return sAxe;
        }
        
	    public void _InitModels() {
		if (m_clMainGroup == null){
			m_clMainGroup = new Model3DGroup(); 
		} else {
			m_clMainGroup.Children.Clear();	
		}

		Vector3D v = _clGetAxeDeRotation();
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
		m_clModelLights.Transform = myTransformScaleGroup.Clone();
		m_clModelLights.Children.Add(myAmbientLight);

		m_clMainGroup.Children.Add(m_clModelLights);
		
		m_clItemGroup = _clGetMain3DGroup();
		m_clMainGroup.Children.Add (m_clItemGroup);
	}




        protected void _RotateModel() {
		int nMilliSecondes = m_nDureeAnimation * m_nDifferentielDeVitesse;
		m_clAnim = new DoubleAnimation();
		m_clAnim.From = 0;
		m_clAnim.To = (360 * m_nDifferentielDeVitesse);
		m_clAnim.BeginTime = null;
		m_clAnim.Duration = new TimeSpan(0, 0, 0, 0, nMilliSecondes);

		m_clAnimationClock = m_clAnim.CreateClock();
		
		m_clRotation3DUnusedPourAnim = new AxisAngleRotation3D();

		m_clRotation3DUnusedPourAnim.ApplyAnimationClock(AxisAngleRotation3D.AngleProperty, m_clAnimationClock);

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
		if (myClock != m_clAnimationClock) {
			return;
		}

		XASSERT(myClock == m_clAnimationClock);
		if (myClock == null) {
			return;
		}

		if (myClock.CurrentState != ClockState.Filling) {
			return;
		}
		myClock.Completed -= new EventHandler(_OnRotateEnded);
		myClock.CurrentTimeInvalidated -= new EventHandler(_OnStepAnimation);
		myClock = null;
		
		if (bAnimation) {
			_RotateModel();	
		}

	}
    
        protected void _TermAnimation() {
		if (m_clAnimationClock != null) {
			m_clAnimationClock.Controller.Stop();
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

		double dAngleCourriant = (double)myClock.CurrentProgress;
		double dAngleFrom = (double)m_clAnim.From;
		double dAngleTo = (double)m_clAnim.To;

		myRotation1.Angle = m_clRotation3DUnusedPourAnim.Angle;
		myRotation2.Angle = - m_clRotation3DUnusedPourAnim.Angle/m_nDifferentielDeVitesse;
		
	}
   
    		private Model3DGroup _clGetMain3DGroup() {
			Model3DGroup clGroup;
			try {
			clGroup = this.FindResource("MeshDuCube3D") as Model3DGroup;
			} catch (Exception e) {
				XASSERTC(false, e.Message.ToString());
				return null;
			}
			return clGroup.Clone();
		}

        private static void XASSERT(bool bCOndition) {
        }

        private static void XASSERTC(bool bCOndition, string sMessage) {
        }



    }
}
