/*
 * Represents one item of a 3D list as its own copy of the parent's "MeshDeBasePourItem3D" model
 * group, textured with an image or a plain gray brush, and placed by a scale, rotate and translate
 * transform stack. The calls come in order: the constructor stores the parent, Init clones the
 * mesh and decodes an optional image buffer, SetToDefaultPosition builds the transforms, and
 * InitTexture sets the material. bSelected and SimuleSelectionPourAutoZoom then change the scale,
 * and selection also changes the brush opacity. Both need the scale transform and the brush to
 * exist first. The texture's height/width ratio is shared state: it reshapes the scale so the item
 * keeps its area but takes the image's proportions.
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

    public class CWDListBox3DItem : DispatcherObject {
        private CChampListe3D m_clChampListeParent;
        private String m_sNomImageSrc;
        public System.IntPtr m_pBufferImage;
        public long m_nTailleImage;
	private BitmapImage m_clImageFromMemBuffer;
        private String m_sLibelle;
        private bool m_bSelected = false;
        /// <summary>
        /// Texture height divided by width, 1 until a texture sets it. SetRatio and
        /// SetToDefaultPosition read it to reshape the scale.
        /// </summary>
        private double m_dRatio = 1;
        private Brush m_clBrush;
        Model3DGroup m_clItemGroup = null;
        /// <summary>
        /// Factor applied to all three axes of m_clScale for a selected item, e.g. (2, 3, 1)
        /// becomes (2.66, 3.99, 1.33).
        /// </summary>
        private double m_dAgrandissementElemSelect = 1.33;
        ScaleTransform3D m_clGroupScaleTransform = null;
        TranslateTransform3D m_clGroupTranslateTransform = null;
        RotateTransform3D m_clGroupRotateTransformY = null;
        public RotateTransform3D m_clGroupRotate2 = null;
        public double m_dAngleY;
        /// <summary>
        /// Scale passed to SetToDefaultPosition, before the aspect correction.
        /// </summary>
        Vector3D m_clScaleInitial;
        /// <summary>
        /// Aspect-corrected scale of an unselected item. Selection and auto zoom multiply this
        /// value, so it stays the base to return to.
        /// </summary>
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

        public double dAngleY {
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

            // Needs InitTexture (for m_clBrush) and SetToDefaultPosition (for the scale transform)
            // to have run, or a null reference is thrown. A selected item is fully opaque; an
            // unselected one takes the parent's dOpacite.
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

        /// <summary>
        /// Clones the mesh before anything else, because every later step works on m_clItemGroup.
        /// With nSize zero or negative, no image is decoded and InitTexture falls back to the file
        /// name or the gray color.
        /// </summary>
        public void Init(System.IntPtr pBuffer, long nSize) {
            m_clItemGroup = _clGetMain3DGroup();
            if (nSize > 0) {
                m_clImageFromMemBuffer = CWDXamlUtil.clGetImageFromWDBuffer(pBuffer, nSize);
            }
        }

        /// <summary>
        /// Enlarges the item when it is really selected or a zoom is asked for, without changing
        /// m_bSelected or opacity. Passing false returns the item to the scale that matches its
        /// real selection.
        /// </summary>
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

        /// <summary>
        /// Tries the decoded buffer image first, then gray for an empty name, then the name as a
        /// URI. A null name is not equal to "", so it reaches new Uri(null), which throws and lands
        /// in the gray fallback too.
        /// </summary>
        public void InitTexture() {
            if (m_clImageFromMemBuffer != null) {
                _bInitTextureImageFromBI(m_clImageFromMemBuffer);
            } else if (sNomImageSrc == "") {
                _bInitTextureCouleur();
            } else {
                try {
                    _bInitTextureImage();
                } catch (Exception ex) {
                    XASSERTC(false, ex.Message);
                    _bInitTextureCouleur();
                }
            }
        }


/// <summary>
/// A selected item stays fully opaque whatever opacity the parent applies.
/// </summary>
public void SetOpacite(double dOpacite){
    if (!m_bSelected)
        m_clBrush.Opacity = dOpacite;
}

        /// <summary>
        /// Resets m_dRatio to 1 but does not call SetRatio, so a scale transform that already
        /// exists keeps its shape.
        /// </summary>
        private bool _bInitTextureCouleur() {

            SolidColorBrush r = new SolidColorBrush(Color.FromRgb(127, 127, 127));
            r.Opacity = m_clChampListeParent.dOpacite;

            MaterialGroup myMaterialGroup = new MaterialGroup();
            myMaterialGroup.Children.Add(new DiffuseMaterial(r));

            // The material always goes on the first child, which must be a GeometryModel3D or the
            // cast throws.
            GeometryModel3D model = (GeometryModel3D)m_clItemGroup.Children[0];
            model.Material = myMaterialGroup;

            m_clBrush = r;

            m_dRatio = 1;
            return true;
        }

        /// <summary>
        /// Reads nSize bytes directly from unmanaged memory through an UnmanagedMemoryStream, so
        /// the buffer must stay valid while the image reads the stream.
        /// </summary>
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
       
	/// <summary>
	/// The name must be an absolute URI. A relative path makes the Uri constructor throw, which
	/// InitTexture catches. A 200 wide by 100 high image gives a ratio of 0.5.
	/// </summary>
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
        
        /// <summary>
        /// Uses the image Init already decoded, so no file or URI access happens here.
        /// </summary>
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

        /// <summary>
        /// Splits the ratio between X and Y so their product stays the same. A ratio of 4 gives d1
        /// = 2 and d2 = 0.5, so X is halved and Y doubled. Z is kept. Before SetToDefaultPosition
        /// the ratio is only stored for later use.
        /// </summary>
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

        /// <summary>
        /// Each call builds a new transform group and replaces the item's Transform. The order is
        /// scale, then rotation by dAngle about the given axis, then translation.
        /// </summary>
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

            // Scale and rotation leave the origin in place, so transformedPoint3D equals
            // clTranslate. The -dAngle rotation around that point keeps the item at its place on
            // the circle but turns it back to face the viewer.
            if (m_clChampListeParent.m_bItemFaceUser) {
                Point3D point3d = new Point3D(0, 0, 0);
                Point3D transformedPoint3D = myTransformScaleGroup.Transform(point3d);
                m_clGroupRotate2 = new RotateTransform3D(new AxisAngleRotation3D(clAxeRotateY, -dAngle), transformedPoint3D);
                myTransform3DCollection.Add(m_clGroupRotate2);
            }

            m_clItemGroup.Transform = myTransformScaleGroup;
        }

        /// <summary>
        /// Cloning gives each item its own material and transform slots, so changing one item
        /// leaves the shared resource and the other items untouched. A missing key makes
        /// FindResource throw, and the method returns null.
        /// </summary>
        private Model3DGroup _clGetMain3DGroup() {
                        XASSERT (m_clChampListeParent != null);
            Model3DGroup clGroup;
            try {
                clGroup = m_clChampListeParent.FindResource("MeshDeBasePourItem3D") as Model3DGroup;
            } catch (Exception e) {
                XASSERTC(false, e.Message);
                return null;
            }
            return clGroup.Clone();
        }

        /// <summary>
        /// Both assertion helpers have empty bodies, so calls to them do nothing and execution goes
        /// on.
        /// </summary>
        private static void XASSERT(bool bCondition) {
        }

        private static void XASSERTC(bool bCondition, string sMessage) {
        }
    }
}
