/*
 * Shows the items of a WPF ListBox as a 3D carousel, drawn in a Viewport3D that it finds in its
 * own visual tree. _InitModels builds one root Model3DGroup on Initialized. Its transform is a
 * scale, then a spin about the carousel axis, then a tilt toward the viewer, then a translation,
 * and the group holds one child for the lights and one for the items. _OnLoaded attaches that
 * group to the viewport, and Rebuild3D places each item on a circle. Each rotation is a
 * DoubleAnimation clock driving a detached AxisAngleRotation3D. Every tick copies its angle into
 * the spin, re-sorts the models back to front and turns the items toward the viewer. Auto rotation
 * runs in steps, each one started by the end of the last, and mouse input interrupts it.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;



namespace wd160xaml
{
	/// <summary>
	/// Implements IComparer so that TrieObjet3DParDistance can sort the item models by their
	/// distance from a fixed viewing point.
	/// </summary>
	public class CChampListe3D : ListBox, IComparer
	{
		//Ajouté ici pour référence dans le CHostPage
		public const String sNOMEVE_SELECTION = "Selection";

		/// <summary>
		/// When true, the carousel spins about X and the items lie in the YZ plane; when false, it
		/// spins about Y and the items lie in the XZ plane.
		/// </summary>
		private bool		m_bVertical; 
		/// <summary>
		/// When true, the main axis becomes Z and the items lie in the XY plane, whatever
		/// m_bVertical says; the tilt axis still follows m_bVertical.
		/// </summary>
		private bool        m_bModeMoulin; // Axe de rotation à Z

		/// <summary>
		/// A non-zero value replaces the auto-zoom search in _AutoZoomEx; 0 means the zoom is
		/// computed.
		/// </summary>
		private double		m_dForceZoom;

		//Si rotation automatique
		private bool		m_bRotationAutomatique; 	

		//Rotation autour de l'axe de rotation
		private RotateTransform3D m_clGroupRotateTransformY;

		//Rotation autour du 2eme axe
		private RotateTransform3D m_clGroupRotateTransformY2;
	
		/// <summary>
		/// Stays at a zero offset; it is the last transform of the root group's chain.
		/// </summary>
		private TranslateTransform3D m_clGroupTranslateTransform;
		/// <summary>
		/// Uniform scale written by dZoom; it is the first transform in the chain.
		/// </summary>
		private ScaleTransform3D	 m_clGroupScaleTransform;

		/// <summary>
		/// Root of the scene, attached to the viewport by _InitViewPort3D, and reused across
		/// _InitModels calls so the viewport keeps showing it.
		/// </summary>
		private Model3DGroup		 m_clMainGroup;
		/// <summary>
		/// Holds each item's clItemGroup; the tick handler reorders its children for depth sorting.
		/// </summary>
		private Model3DGroup		 m_clModelItems;  //Model 3d
		private Model3DGroup         m_clModelLights; //Model pour la lumière
		private Viewport3D			 m_clMainViewport3D;

		/// <summary>
		/// Clock of the rotation currently running, or null; the tick and completion handlers
		/// ignore any other clock.
		/// </summary>
		private AnimationClock m_clAnimationClock;
		/// <summary>
		/// Timeline behind the current clock; the wheel handler reads its To value as the target
		/// already aimed at.
		/// </summary>
		private DoubleAnimation m_clAnim;
		/// <summary>
		/// Rotation the clock actually animates; it is never rendered, and _OnStepAnimation copies
		/// its Angle into m_clGroupRotateTransformY.
		/// </summary>
		private AxisAngleRotation3D m_clRotation3DUnusedPourAnim;


		//La page  XAML maitresse
		public CHostPage m_clMainPage;

		//Label pour libelle du bouton sous la souris 
		//On doit l'affecter depuis le fichier XAML
		public TextBlock m_clLibelleSurvol;

		//Position de la souris et angle lors du clic
		private Point  m_clPosSourisClic;
		/// <summary>
		/// Carousel angle at button press; a drag adds its offset to this value.
		/// </summary>
		private double m_dAngleClic;

		//Sélection par clic en cours
		private bool m_bInSelectionParClic;

		//Résultat du hit test
		private CWDListBox3DItem m_clHitTest;
		/// <summary>
		/// Nearest hit distance so far during a hit test; nFindElementFromPosXY resets it to a
		/// large sentinel before each test.
		/// </summary>
		private double m_dHitTestDistance;
		private int m_nHitTestIndice;

		/// <summary>
		/// Index of the selected item, or -1 when nothing is selected.
		/// </summary>
		public int nValeur
		{
			get
			{
				return m_nNumSelectedItem;
			}
			// Selects the item and turns the carousel to it, except when bAnimation is on. An
			// out-of-range value deselects every item but is still stored.
			set
			{
				ListeSelect(value);
				if(m_nNumSelectedItem>=0 && !m_bAnimation)
					RotateToElement(m_nNumSelectedItem);
			}
		}

		public bool bVertical
		{
			get
			{
				return m_bVertical;
			}
			// _InitModels keeps the same root group but creates new transforms and a new empty
			// item group, so Rebuild3D must follow to put the items back. Going from 15 to -13
			// degrees of tilt differs by 28, which is over 20, so the dAngleObservateur setter
			// also runs an auto-zoom on the old transforms.
			set
			{
				m_bVertical=value;
				if(!m_bVertical)
					dAngleObservateur=15;
				else
					dAngleObservateur=-13;
				_InitModels();
				Rebuild3D();
				InitRotationAuto();
			}
		}

		public bool bAnimation
		{
			get
			{
				return m_bAnimation;
			}
			// While a click-selection rotation is running, only the flags change, so that rotation
			// finishes and still raises its Selection event.
			set
			{
				m_bAnimation=value;
				m_bRotationAutomatique=value;
				if(m_bInSelectionParClic)
					return;
				if(m_bAnimation)
					_LanceAnimSurUnPas();
				else
					_StopAnimation();
			}
		}

		public double dOpacite
		{
			get
			{
				return m_dOpaciteNonSel;
			}
			// Applies the new opacity to every item at once, not only to items added later.
			set
			{
				m_dOpaciteNonSel=value;
				for (int i=0; i<this.Items.Count;i++)
				{
					CWDListBox3DItem clItem=(CWDListBox3DItem) this.Items[i];
					clItem.SetOpacite(m_dOpaciteNonSel);
				}
			}
		}

		public double dAngleObservateur
		{
			get
			{
				return m_dAngleObservateur;
			}
			// Sets the tilt about the secondary axis. Auto-zoom is redone only for changes over 20
			// degrees: 15 to 30 keeps the zoom, 15 to 40 recomputes it. _InitModels must have run
			// first so that m_clGroupRotateTransformY2 exists.
			set
			{
				double dAncienAngle=m_dAngleObservateur;
				m_dAngleObservateur=value;
				((AxisAngleRotation3D)m_clGroupRotateTransformY2.Rotation).Angle=m_dAngleObservateur;
				bool bRecalculZoom=false;
				if(Math.Abs(dAncienAngle-m_dAngleObservateur)>20)
					bRecalculZoom=true;
				if(bRecalculZoom)
					_AutoZoom();
			}
		}

		public bool bVisibleWIN32
		{
			get
			{
				return m_bVisibleWIN32;
			}
			// When false, rotation stops and _OnStepAnimation ignores ticks until the value is set
			// back.
			set
			{
				m_bVisibleWIN32=value;
				if(m_bVisibleWIN32)
					InitRotationAuto();
				else
					_StopAnimation();
			}
		}

		public int nDureeAnimation
		{
			// Full-turn time is the step time multiplied by the steps per turn: with the defaults,
			// 500 ms × (360/15 = 24) gives 12000 ms.
			get
			{
				return m_nDureeDuPas*(360/(int)m_dAngleParPas);
			}
			// Inverse of the getter: 12000 × 15 / 360 gives 500 ms per step. A total as small as
			// 20 gives 0, which becomes 10 ms.
			set
			{
				int nDuree=value;
				m_nDureeDuPas=(int)(nDuree*m_dAngleParPas/360);
				if(m_nDureeDuPas<=0)
					m_nDureeDuPas=10;
				_StopAnimation();
				InitRotationAuto();
			}
		}

		public double dZoom
		{
			get
			{
				return m_dZoom;
			}
			// Changes only the scale transform; item positions and the radius are not rebuilt.
			set
			{
				m_dZoom=value;
				m_clGroupScaleTransform.ScaleX=m_dZoom;
				m_clGroupScaleTransform.ScaleY=m_dZoom;
				m_clGroupScaleTransform.ScaleZ=m_dZoom;
			}
		}

		public double dForceZoom
		{
			get
			{
				return m_dForceZoom;
			}
			set
			{
				m_dForceZoom=value;
				dZoom=m_dForceZoom;
			}
		}

		/// <summary>
		/// -1 means that no item is selected.
		/// </summary>
		private int m_nNumSelectedItem=-1;

		/// <summary>
		/// Radius of the circle in model units; _clGetTranslationOffsetForCarouselAngle reads it.
		/// </summary>
		private double m_dRayon=2.2;
		/// <summary>
		/// Auto rotation turns this many degrees per animation, taking m_nDureeDuPas milliseconds
		/// each time.
		/// </summary>
		private double m_dAngleParPas=15 ; //Angle de la rotation en un pas
		private int    m_nDureeDuPas=500 ; //Durée de rotation en un pas

		private double m_dOpaciteNonSel=0.8;

		//Angle sous lequel l'utilisateur voit le carrousel
		private double m_dAngleObservateur=15;
		private double m_dZoom=1;

		//L'item est il toujours face a la caméra
		public bool m_bItemFaceUser=true;

		//Animation de l'utilisateur
		private bool m_bAnimation=true;

		//Si visible pour WIN32, sinon on ne fait pas de rotation automatique.
		private bool m_bVisibleWIN32=true;


		/// <summary>
		/// Models are created on Initialized, before any property setter touches the transforms,
		/// and the viewport link is made on Loaded, once the template's visual tree exists.
		/// </summary>
		public CChampListe3D()
		{
			Initialized +=  new  EventHandler(_OnInitialized);
			Loaded      +=  new  RoutedEventHandler(_OnLoaded);
			MouseLeftButtonDown +=  new  MouseButtonEventHandler(onLButtonDown);
			MouseLeftButtonUp   +=  new  MouseButtonEventHandler(OnLButtonUp);
			MouseMove   +=  new  MouseEventHandler(onMouseMove);
			MouseWheel  +=  new  MouseWheelEventHandler(OnMouseWheel);
			MouseEnter  +=  new  MouseEventHandler(onMouseEnter);
			MouseLeave  +=  new  MouseEventHandler(onMouseLeave);
		}

		/// <summary>
		/// Does nothing when auto rotation is already flagged on. Otherwise it starts one step, and
		/// _OnRotateEnded starts each following step.
		/// </summary>
		public void InitRotationAuto()
		{
			if(m_bRotationAutomatique)
				return;
			m_bRotationAutomatique=true;
			_LanceAnimSurUnPas();
		}


		//========   INTERFACE WINDEV  ==============================
		// Supprime tous les items de la liste
		public void ListeSupprimeTout()
		{
			// Clears only the ListBox items; their 3D models stay in m_clModelItems until
			// Rebuild3D runs.
			Items.Clear();
		}

		// Ajoute un item dans la liste
		public void ListeAjoute(String sLibelle,String sNomImage)
		{
			// The item is not shown in 3D until Rebuild3D runs, because _Build3DItems reads Items.
			CWDListBox3DItem clItem=new CWDListBox3DItem(this);
			clItem.sLibelle=sLibelle;
			clItem.sNomImageSrc=sNomImage;
			clItem.Init(IntPtr.Zero,0); //Ini a la mode avec le nom de fichier
			AddChild(clItem);
		}

		public void ListeAjouteImgMem(string sLibelle, System.IntPtr pBuffer, Int64 nSize)
		{
			CWDListBox3DItem clItem=new CWDListBox3DItem(this);
			clItem.sLibelle=sLibelle;
			clItem.sNomImageSrc="";
			// Buffer variant: the source name is left empty and Init receives the pointer and size
			// in its place.
			clItem.Init(pBuffer,nSize); // Init à la mode buffer memoire
			AddChild(clItem);
		}

		public void Rebuild3D()
		{
			Rebuild3D(true);
		}
		public void Rebuild3D(bool bAutoZoom)
		{
			// Stops rotation first so that no tick re-sorts m_clModelItems while it is being
			// emptied and refilled.
			_StopAnimation();
			m_clModelItems.Children.Clear();
			_Build3DItems();
			if(bAutoZoom)
				_AutoZoom();
			if(m_bRotationAutomatique)
				_LanceAnimSurUnPas();
		}


		public bool bEstVide()
		{
			return Items.Count==0;
		}

		public int nListeOccurrence()
		{
			return Items.Count;
		}

		//Met à jour la selection utilisée par VGD, soit une seule valeur selectionnée par ListeSelect
		public void ListeSelect(int nNumItem)
		{
			// Only items whose state changes are written; nNumItem = -1, or any other index
			// outside the list, leaves every item unselected.
			for (int i=0; i<Items.Count;i++)
			{
				CWDListBox3DItem clItem=(CWDListBox3DItem) Items[i];
				bool bSelection = (i == nNumItem);

				//Pour eviter de lancer une maj des textures si rien n'a changé
				if(clItem.bSelected!=bSelection)
					clItem.bSelected=bSelection;
			}

			m_nNumSelectedItem = nNumItem;
		}

		/// <summary>
		/// Returns the index of the nearest item under the point, or -1. It needs
		/// m_clMainViewport3D, which is set on Loaded.
		/// </summary>
		public int nFindElementFromPosXY(Point clPoint)
		{
			m_clHitTest =null;
			m_dHitTestDistance=9.999999e+6;
			m_nHitTestIndice=-1;
			VisualTreeHelper.HitTest(m_clMainViewport3D,null,
				new HitTestResultCallback(this.nHTResultCallBack), 
				new PointHitTestParameters(clPoint));

			return m_nHitTestIndice;
		}

		/// <summary>
		/// Called for each 3D hit along the ray. The hit model is matched to the item whose
		/// clItemGroup directly contains it, and a closer hit replaces the stored one. Continue
		/// lets every hit be examined, so the nearest one wins rather than the first one reported.
		/// </summary>
		public HitTestResultBehavior nHTResultCallBack(System.Windows.Media.HitTestResult result2d)
		{
			RayMeshGeometry3DHitTestResult clResult = result2d as RayMeshGeometry3DHitTestResult;
			Model3D curModel=clResult.ModelHit;

			for (int i=0; i<Items.Count;i++)
			{
				CWDListBox3DItem clItem=(CWDListBox3DItem) Items[i]; //item courant

				//Si le modele courant fait partie de l'item Courant
				//..... et si on a pas déjà trouvé un elt plus proche
				if(  clItem.clItemGroup.Children.Contains(curModel) )
				{
					double d=(clResult.DistanceToRayOrigin) ;
					if(d< m_dHitTestDistance)
					{
						m_clHitTest=clItem;
						m_dHitTestDistance=d;
						m_nHitTestIndice=i;
					}
				}
			}
		    return HitTestResultBehavior.Continue;
		}

		public int Compare(Object clA,Object clB)
		{
			return Compare(clA as Model3D,clB as Model3D);
		}

		/// <summary>
		/// Compares the minimum corner of each model's bounds, after the root transform, against
		/// the point (0, 1.5, 10). The farther model returns -1 and so sorts first: distances 12
		/// and 8 give -1. Equal distances give 0.
		/// </summary>
		public int Compare(Model3D clA,Model3D clB)
		{
			Point3D p1,p2,pObservateur;
			double d1,d2;

			Rect3D bounds = clA.Bounds;
			p1 = new Point3D(bounds.X,bounds.Y,bounds.Z);

			Rect3D bounds2 = clB.Bounds;
			p2 = new Point3D(bounds2.X,bounds2.Y,bounds2.Z);

			//Ce serait mieux de prendre la boite englobante globale
			//et de calaculer celle de l'item + la boite globale
			p1 = m_clMainGroup.Transform.Transform(p1);
			p2 = m_clMainGroup.Transform.Transform(p2);

			pObservateur = new Point3D(0,1.5,10);

			d1=Math.Sqrt(Math.Pow(p1.X-pObservateur.X,2)+Math.Pow(p1.Y-pObservateur.Y,2)
				+Math.Pow(p1.Z-pObservateur.Z,2));

			d2=Math.Sqrt(Math.Pow(p2.X-pObservateur.X,2)+Math.Pow(p2.Y-pObservateur.Y,2)
				+Math.Pow(p2.Z-pObservateur.Z,2));


			if(d1==d2)
				return 0;
			if(d1>d2)
				return -1;
			else
				return 1;
		}

		/// <summary>
		/// Sorts the models in a copy, then re-adds them so that farther models come first and
		/// nearer ones are drawn over them. That back-to-front order is what WPF needs for
		/// semi-transparent surfaces to blend correctly.
		/// </summary>
		protected void TrieObjet3DParDistance()
		{
			int nNombreItem=m_clModelItems.Children.Count;
			ArrayList list=new ArrayList(nNombreItem);
			for(int i=0;i<nNombreItem;i++)
			{
				list.Add(m_clModelItems.Children[i]);
			}


			list.Sort(this);

			m_clModelItems.Children.Clear();
			for(int i=0;i<nNombreItem;i++)
			{
				m_clModelItems.Children.Add(list[i] as Model3D);
			}
		}



		/// <summary>
		/// Forwards the named event to the host page when one is set; the result is always true.
		/// </summary>
		public bool bEvePourOBJ(String sNomEve)
		{
			if(m_clMainPage!=null)
				m_clMainPage.SimuleXAMLEvent(this,sNomEve);						
			return true;
		}

		/// <summary>
		/// A release counts as a click only within a 12 × 12 square centred on the press point.
		/// With a press at (100,50), a release at (104,55) selects, while one at (107,50) is
		/// treated as a drag. A selecting click locks the mouse handlers until _OnRotateEnded
		/// raises Selection.
		/// </summary>
		public void OnLButtonUp(Object clSender, MouseButtonEventArgs clEventArg)
		{
			if(m_bInSelectionParClic)
				return;

			Point pos2d = clEventArg.GetPosition(this);
			//Là il faut tenir compte de l'erreur de precision de l'utilisateur ...
			int nMargeError=6;
			Rect r=new Rect(m_clPosSourisClic.X-nMargeError,m_clPosSourisClic.Y-nMargeError,
				nMargeError*2,nMargeError*2);
			if(!r.Contains(pos2d))
				return;

			int nIndexElement=nFindElementFromPosXY(pos2d);
			if(nIndexElement!=-1)
			{
				ListeSelect(nIndexElement);
				m_bInSelectionParClic=true;
				RotateToElement(nIndexElement);
			}
		}

		/// <summary>
		/// One notch moves by one item spacing, and the sign is reversed so a positive delta turns
		/// the carousel backwards. The arithmetic is integer, so 12 items give 30 degrees and 7
		/// items give 51. A delta smaller than one notch gives 0.
		/// </summary>
		public void OnMouseWheel(Object clSender, MouseWheelEventArgs clWheelEventArg)
		{
			if(m_bInSelectionParClic)
				return;

			double dCurrentRotationAngle;
			dCurrentRotationAngle = _dCurrentRotationAngle();
			int nNbItem=nListeOccurrence();
			if(nNbItem==0)
				return;

			m_bRotationAutomatique = false;
			int nSens=-clWheelEventArg.Delta/Mouse.MouseWheelDeltaForOneLine;//6=360/60

			double dAnglePourUnCranMolette=nSens*360/nNbItem; //=6 ou 30=360/12 ou 15=360/24
			int nDuree=100;
			if(m_clAnim == null)
			{
				_RotateModel(dCurrentRotationAngle,dCurrentRotationAngle+dAnglePourUnCranMolette,nDuree);
			}
			else
			{
				// Adds the notch to the previous target rather than to the angle reached so far,
				// so that quick notches add up exactly.
				double dCurrentReferenceAngle = (double)m_clAnim.To;//là s'il y a une animation, le from vaut probablement to -360... donc on force ainsi
				_StopAnimation();
				m_bRotationAutomatique = false;
				_RotateModel(dCurrentRotationAngle,dCurrentReferenceAngle+dAnglePourUnCranMolette,nDuree);
			}			
		}

		public void onMouseEnter(Object clSender, MouseEventArgs clMouseEventArg)
		{
			if(m_bInSelectionParClic)
				return;
			// Hovering over the control freezes any rotation.
			_StopAnimation();
		}
		/// <summary>
		/// Entering has already cleared m_bRotationAutomatique through _StopAnimation, so leaving
		/// normally takes the second branch and restarts auto rotation when bAnimation is set.
		/// </summary>
		public void onMouseLeave(Object clSender, MouseEventArgs clMouseEventArg)
		{
			if(m_bInSelectionParClic)
				return;
			if(m_bRotationAutomatique)
				_StopAnimation();
			else if(m_bAnimation)
			{
				m_bRotationAutomatique=true;
				_LanceAnimSurUnPas();
			}
		}
		public void onLButtonDown(Object clSender, MouseEventArgs clMouseEventArg)
		{
			if(m_bInSelectionParClic)
				return;
			// Both values are used by the drag in onMouseMove and by the click test in
			// OnLButtonUp.
			m_clPosSourisClic=  clMouseEventArg.GetPosition(this);
			m_dAngleClic=_dCurrentRotationAngle();
		}

		public void onMouseMove(Object clSender, MouseEventArgs clMouseEventArg)
		{

			if(m_bInSelectionParClic)
				return;
			Point pos2d= clMouseEventArg.GetPosition(this);
			if(clMouseEventArg.LeftButton == MouseButtonState.Pressed)
			{
				double dCurrentRotationAngle=_dCurrentRotationAngle();				
				int deltaY=(int)(pos2d.Y - m_clPosSourisClic.Y);	
				if(!m_bVertical)
					deltaY=(int)(pos2d.X - m_clPosSourisClic.X);	//en horizontale

				// The full control height stands for one turn, even when dragging horizontally:
				// with Height 300, a move of 75 px gives 90 degrees. A duration of 0 makes the
				// carousel jump straight to that angle.
				double dAngleFinal=m_dAngleClic+(deltaY*360/this.Height);				
				int nDureeLancementRotation=0;
				_RotateModel(dCurrentRotationAngle,dAngleFinal,nDureeLancementRotation);
				return;
			}
			else if(clMouseEventArg.LeftButton != MouseButtonState.Pressed )
			{
				// Without the button pressed, the hovered item's label is shown, or an empty
				// string over empty space.
				if(m_clLibelleSurvol != null)
				{
					int nIndexElement=nFindElementFromPosXY(pos2d);
					String sbouton="";
					if(nIndexElement != -1)
					{
						CWDListBox3DItem clItemCourant=Items[nIndexElement] as CWDListBox3DItem;
						sbouton=clItemCourant.sLibelle;
					}
					m_clLibelleSurvol.Text=sbouton;
				}
			}



			// Reached only on hover, because the drag branch returns early.
			_StopAnimation();
		}



		public void RotateToElement(int nNumItem)
		{
			double dCurrentRotationAngle;
			dCurrentRotationAngle = _dCurrentRotationAngle();

			int nNbItem=nListeOccurrence();
			if(nNbItem==0)
				return;

			// Integer arithmetic puts the item at index × 360 / n - 90, wrapped into [0, 360).
			// With 4 items, item 0 gives -90 and then 270; from a current angle of 10, the check
			// below moves the target to -90, a 100-degree turn instead of 260.
			double dRotationFinale=nNumItem*360/nNbItem-90;//-90 pour l'initialisation on avance de 90 degres sens trigo
			if(dRotationFinale<0)
				dRotationFinale+=360;

			//gestion de l'angle negatif de la rotation
			if(dCurrentRotationAngle>dRotationFinale+180)
				dRotationFinale+=360;
			if(dCurrentRotationAngle<dRotationFinale-180)
				dRotationFinale-=360;

			m_bRotationAutomatique = false;
			int nDuree=400;
			_RotateModel(dCurrentRotationAngle,dRotationFinale,nDuree);
		}


		public Model3DGroup clFindModel3DGroup()
		{
			return null;
		}
			
		/// <summary>
		/// Runs after the template is applied, so the Viewport3D can be found.
		/// </summary>
		protected void _OnLoaded(object sender, System.EventArgs e)
		{
			_InitViewPort3D();
		}
		protected void _OnInitialized(object sender, System.EventArgs e)
		{
			_InitModels();
		}

		#region rotation
		/// <summary>
		/// Value shown on screen; while a rotation runs, it is the angle copied by the last tick.
		/// </summary>
		protected double _dCurrentRotationAngle()
		{
			return ((AxisAngleRotation3D)m_clGroupRotateTransformY.Rotation).Angle;

		}

		protected void _RotateModel(double dStartAngle, double dEndAngle, int nDuree)
		{
			//on surcharge l'anim courante --> stop d'office l'anim courante
			if(m_clAnimationClock == null)
				_TermAnimation();

			//pour recalage des angles
			if(dStartAngle>360)
			{
				dStartAngle-=360;
				dEndAngle -=360;
			}
			if(dStartAngle<0)
			{
				dStartAngle+=360;
				dEndAngle +=360;
			}

			m_clAnim = new DoubleAnimation();
			m_clAnim.From = dStartAngle;
			m_clAnim.To = dEndAngle;
			// With a null BeginTime the clock does not start by itself; Controller.Begin below
			// starts it.
			m_clAnim.BeginTime = null;
			m_clAnim.Duration = new Duration(new TimeSpan(0, 0, 0, 0, nDuree));

			// Associate the animation with the AxisAngleRotation3D object.
			// Since the animation building blocks for 3-D objects are defined by the 
			// AnimationClock class instead of the AnimationTimeline class, 
			// we must create a separate animation clock, which is directly applied
			// to the AxisAngleRotation3D object, instead of a timeline,
			// which can be applied to different objects multiple times.

			m_clAnimationClock=m_clAnim.CreateClock();
			// Every call gets a new detached rotation, so an older clock can only move its own
			// target and never the displayed angle.
			m_clRotation3DUnusedPourAnim =new AxisAngleRotation3D();
			m_clRotation3DUnusedPourAnim.ApplyAnimationClock(AxisAngleRotation3D.AngleProperty, m_clAnimationClock);

			m_clAnimationClock.CurrentTimeInvalidated+= new EventHandler(_OnStepAnimation);
			m_clAnimationClock.Completed+=new EventHandler(_OnRotateEnded);

			m_clAnimationClock.Controller.Begin();
		}

		/// <summary>
		/// Ignores ticks while hidden and ticks from a clock that has been replaced. Each item is
		/// counter-rotated by -(its own angle) - (carousel angle): an item at 90 with the carousel
		/// at 30 gets -120, so it keeps facing the viewer.
		/// </summary>
		protected void _OnStepAnimation(object sender, EventArgs args)
		{
			if(!m_bVisibleWIN32)
				return;

			XASSERT(sender!=null);
			if(sender==null)
				return;

			Clock clock=sender as Clock;
			XASSERT(clock!=null);
			if(clock!=m_clAnimationClock) // clock == sender // clé qui ouvre la même porte .
				return;

			XASSERT(clock==m_clAnimationClock,"Clock Différentes !");
			if(clock==null)
				return;



			AxisAngleRotation3D clRotation = m_clGroupRotateTransformY.Rotation as AxisAngleRotation3D;

			if(clRotation!=null)
			{
				//pousse le angle affiché(courant) a des fin de tri
				clRotation.Angle = m_clRotation3DUnusedPourAnim.Angle;

				// Re-sorts after every angle change, because the order in which items are nearest
				// changes as the carousel turns.
				TrieObjet3DParDistance();

				if(!m_bItemFaceUser)
					return;

				for(int i=0; i<this.Items.Count;i++)
				{
					CWDListBox3DItem clItemCourant=this.Items[i] as CWDListBox3DItem;
					
					double dAngleElement=clItemCourant.m_dAngleY; //Angle de l'element courant
					double dAngleToCompare=-dAngleElement-_dCurrentRotationAngle();

					//On redresse la TETE de l'element courant (sens oppose)
					RotateTransform3D clRotate3D=clItemCourant.m_clGroupRotate2;
					if(clRotate3D!=null)
					{
						AxisAngleRotation3D rot = clRotate3D.Rotation as AxisAngleRotation3D;
						rot.Angle = dAngleToCompare;
					}
				}
			}
		}


		protected void _OnRotateEnded(object sender, EventArgs args)
		{
			XASSERT(sender!=null);
			if(sender==null)
				return;

			Clock clock=sender as Clock;
			XASSERT(clock!=null);
			if(clock!=m_clAnimationClock) // clock == sender // clé qui ouvre la même porte .
				return;

			XASSERT(clock==m_clAnimationClock);
			if(clock==null)
				return;

			// Removing with a new delegate works because delegates are equal when their target and
			// method match.
			clock.Completed-=new EventHandler(_OnRotateEnded);
			clock.CurrentTimeInvalidated-=new EventHandler(_OnStepAnimation);

			// A click selection ends by raising Selection and does not start auto rotation again.
			if(m_bInSelectionParClic)
			{
				m_bInSelectionParClic=false;
				bEvePourOBJ(sNOMEVE_SELECTION);
			}
			else
			{
				if(m_bRotationAutomatique)
					_LanceAnimSurUnPas();
			}
		}

		/// <summary>
		/// Turns one step from the current angle: with the defaults, 15 degrees in 500 ms.
		/// </summary>
		protected void _LanceAnimSurUnPas()
		{
			XASSERT(!m_bInSelectionParClic);

			double dStartAngle,dEndAngle;

			dStartAngle = _dCurrentRotationAngle();
			dEndAngle = dStartAngle+m_dAngleParPas;
			_RotateModel(dStartAngle,dEndAngle,m_nDureeDuPas);
		}

		protected void _StopAnimation()
		{
			XASSERT(!m_bInSelectionParClic);
			// Clearing the flag keeps _OnRotateEnded from starting another step.
			m_bRotationAutomatique = false;
			_TermAnimation();
		}
		protected void _TermAnimation()
		{
			// Removing the clock from the detached rotation leaves the displayed angle at the last
			// copied value; the assertion checks that it did not move.
			if(m_clAnimationClock != null)
			{
				double dStartAngle=_dCurrentRotationAngle();
				m_clAnimationClock.Controller.Stop();
				m_clAnimationClock.Controller.Remove();
				m_clAnimationClock.Completed-=new EventHandler(_OnRotateEnded);
				m_clAnimationClock.CurrentTimeInvalidated-=new EventHandler(_OnStepAnimation);
				m_clAnimationClock=null;
				XASSERT(dStartAngle==_dCurrentRotationAngle());
			}

			if(m_clAnim != null)
			{
				m_clAnim=null;
			}
		}

		#endregion

	   
		/// <summary>
		/// Z in mill mode, otherwise X for vertical and Y for horizontal.
		/// </summary>
		Vector3D _clGetAxeDeRotation()
		{
			Vector3D v;
			if(m_bModeMoulin)
			{
				v=new Vector3D(0,0,1);
			}
			else
			{
				if(m_bVertical)
					v=new Vector3D(1,0,0);
				else
					v=new Vector3D(0,1,0);
			}
			return v;
		}

		/// <summary>
		/// Tilt axis, always at right angles to the main axis of the non-mill modes.
		/// </summary>
		Vector3D _clGetAxeSecondaire()
		{
			Vector3D v;
			if(m_bVertical)
				v=new Vector3D(0,1,0);
			else
				v=new Vector3D(1,0,0);

			return v;
		}

		#region Viewport

		/// <summary>
		/// Attaches the root group to the first Viewport3D found below this control. Until this
		/// runs, hit tests find nothing and auto-zoom returns early.
		/// </summary>
		public void _InitViewPort3D()
		{
			FrameworkElement elem = this;
			XASSERT(elem!=null);

			FrameworkElement Element3DContenue = _clFindViewport3D(elem);
			XASSERT(Element3DContenue!=null,"_clFindViewport3D a renvoyé null");

			m_clMainViewport3D = Element3DContenue as Viewport3D;
			XASSERT(m_clMainViewport3D!=null);
			
			ModelVisual3D pModelVisu = new ModelVisual3D();
			pModelVisu.Content = m_clMainGroup;
			m_clMainViewport3D.Children.Add(pModelVisu);
		}

		//Recherche recursive du Viewport3D dans l'arbre visuel
		protected FrameworkElement _clFindViewport3D(Visual clParent)
		{
			XASSERT(clParent!=null);
			// Depth-first search in child order; returns the first Viewport3D found, or null.
			int nNbEnfants=VisualTreeHelper.GetChildrenCount(clParent);
			for(int i=0; i<nNbEnfants; i++)
			{
				Visual clEnfant=VisualTreeHelper.GetChild(clParent,i) as Visual;
				if(clEnfant is Viewport3D)
					return clEnfant as FrameworkElement;

				FrameworkElement clTrouve=_clFindViewport3D(clEnfant);
				if(clTrouve!=null)
					return clTrouve;
			}
			return null;
		}
		#endregion

		//----//----//----//----//----//----//----//----//----//----
		//On bouge le champs pour eviter les debordé d'items sur les
		//côtés (de gauche à droite) pour cela en mode horizontal,
		//On ecarte les elements avec un facteur d'ajsutment
		protected bool _bElem3DToucheLeBord()
		{
		    // Temporarily sets the spin angle across a quarter turn and probes the edges at each
		    // angle, then restores the angle on both exits. A step of 5 tests 18 angles; lists of
		    // more than 10 items use 30, which tests 0, 30 and 60.
		    AxisAngleRotation3D rot = m_clGroupRotateTransformY.Rotation as AxisAngleRotation3D;
			double dAngleCourant=rot.Angle;
			double d=5;
			if(nListeOccurrence()>10) //Sinon 200 boucles !?
				d=30;
			for(double dAngle=0;dAngle<90;dAngle+=d)
			{
				rot.Angle = dAngle;
				if(_bElem3DToucheLeBordAtAngleCourant())
				{
					rot.Angle = dAngleCourant;
					return true;
				}
			}
			rot.Angle = dAngleCourant;
			return false;
		}

		protected bool _bElem3DToucheLeBordAtAngleCourant()
		{
			// Probes every 10 px along the four edges; any item hit counts. A 400 × 300 control
			// needs up to 140 hit tests per angle.
			int nlargeur = (int)this.Width - 1;
			int nhauteur = (int)this.Height - 1;
			//on longe les deux bords
			int nPas=10; //Argh 10000 > 100 lent ... mais plus clean !!

			for(int x=0; x < nlargeur; x+= nPas)
			{
				if(nFindElementFromPosXY(new Point(x,0))!=-1)
					return true; //une pixel en haut touche
				if(nFindElementFromPosXY(new Point(x,nhauteur))!=-1)
					return true; //une pixel en bas touche
			}

			for(int y=0; y < nhauteur; y+= nPas)
			{
				if(nFindElementFromPosXY(new Point(0,y))!=-1)
					return true; //une pixel a gauche touche
			
				if(nFindElementFromPosXY(new Point(nlargeur,y))!=-1)
					return true; //une pixel a droite touche
			}
			return false;
		}

		protected void _SimuleSelectionPourAutoZoom(bool bSimuleZoom)
		{
			// Sends the flag to every item; _AutoZoomEx turns it on before measuring and off
			// afterwards.
			for(int i=0; i<this.Items.Count;i++)
			{
				CWDListBox3DItem clItemCourant=this.Items[i] as CWDListBox3DItem;
				clItemCourant.SimuleSelectionPourAutoZoom(bSimuleZoom);
			}
		}

		protected void _AutoZoom()
		{			
			// The search runs from a zoom of 0.7 to 4.
			_AutoZoomEx(0.7,4);
		}

		/// <summary>
		/// Skips the search before setup or with fewer than 2 items, and applies a forced zoom when
		/// one is set. Otherwise the zoom grows from dMin in steps of 0.1 and stops at the first
		/// value where an item touches an edge, keeping the last value that was clear: a first
		/// touch at 1.2 keeps 1.1. A touch already at dMin keeps dMin. Going past dMax keeps the
		/// last value tested below it.
		/// </summary>
		protected void _AutoZoomEx(double dMin, double dMax)
		{			
			if(m_clMainGroup==null)
				return;

			if(m_clMainViewport3D==null)
				return;
			if(nListeOccurrence()<2)
				return;

			if(m_dForceZoom!=0) 
			{
				dZoom = m_dForceZoom;
				return;
			}

			_SimuleSelectionPourAutoZoom(true);
			double dLastZoom=dMin;

			double dStep=0.1;
			dZoom=dMin;
			while( !_bElem3DToucheLeBord() )
			{
				dLastZoom = dZoom;
				dZoom+=dStep;
				if(dZoom>dMax)
				{
					XASSERT(false,"Zoom au max");
					break;
				}
			}
			dZoom = dLastZoom;
			_SimuleSelectionPourAutoZoom(false);
		}


		#region 3D
		#region initialisation

		/// <summary>
		/// Reuses m_clMainGroup so the viewport's ModelVisual3D still shows it, and recreates every
		/// transform and both child groups. Transform3DGroup applies its children in order, so the
		/// spin happens before the tilt. The lights get a deep clone of the chain as it is now, so
		/// later angle or zoom changes don't reach that clone, but the lights still inherit the
		/// root transform as a child.
		/// </summary>
		public void _InitModels()
		{
			if(m_clMainGroup==null) 
			{
				m_clMainGroup = new Model3DGroup();
			}
			else
			{
				m_clMainGroup.Children.Clear();
			}
			
			Vector3D v=_clGetAxeDeRotation();
			
			m_clGroupScaleTransform= new ScaleTransform3D(new Vector3D(m_dZoom,m_dZoom,m_dZoom));

			m_clGroupRotateTransformY=new RotateTransform3D(new AxisAngleRotation3D(v,0), new Point3D(0,0,0));

			Vector3D v2=_clGetAxeSecondaire();
			m_clGroupRotateTransformY2=new RotateTransform3D(new AxisAngleRotation3D(v2,m_dAngleObservateur), new Point3D(0,0,0));
			m_clGroupTranslateTransform=new TranslateTransform3D(new Vector3D(0,0,0));
			
			Transform3DCollection transformCollection=new Transform3DCollection();
			
			transformCollection.Add(m_clGroupScaleTransform);
			transformCollection.Add(m_clGroupRotateTransformY);
			transformCollection.Add(m_clGroupRotateTransformY2);
			transformCollection.Add(m_clGroupTranslateTransform);

			Transform3DGroup transformGroup=new Transform3DGroup();
			transformGroup.Children=transformCollection;

			m_clMainGroup.Transform = transformGroup;


			m_clModelLights =new Model3DGroup();

			AmbientLight ambientLight=new AmbientLight(Colors.White);
			Vector3D direction = new Vector3D(1.0,1.0,-1.0);
			DirectionalLight directionalLight=new DirectionalLight(Colors.White,direction);

			m_clModelLights.Transform=transformGroup.Clone();
			m_clModelLights.Children.Add(ambientLight);
			m_clModelLights.Children.Add(directionalLight);

			//Pour tourner la lumiere en même temps que les items 3d
			m_clMainGroup.Children.Add(m_clModelLights);

            m_clModelItems = new Model3DGroup();
			m_clMainGroup.Children.Add(m_clModelItems);
		}

		/// <summary>
		/// Item i sits at i × 360 / n degrees on the circle, so 4 items land at 0, 90, 180 and 270,
		/// and its face is turned by 90 minus that angle. It returns at once when the list is
		/// empty.
		/// </summary>
		protected void _Build3DItems()
		{
			Vector3D v = _clGetAxeDeRotation();

			Vector3D clItemSize=new Vector3D(2,2,0.04);
				
			if(bEstVide())
				return;
			
			double dAngleEntreDeuxItems = 360.0/this.Items.Count;
			double dAngleCourant = 0;
			for(int i=0; i<this.Items.Count;i++)
			{
				CWDListBox3DItem clItemCourant=this.Items[i] as CWDListBox3DItem;

				Vector3D posInit=_clGetTranslationOffsetForCarouselAngle(dAngleCourant);

				clItemCourant.SetToDefaultPosition(clItemSize,posInit,v,90-dAngleCourant);

				//ajout du groupItem a la pattern
				m_clModelItems.Children.Add(clItemCourant.clItemGroup);

				clItemCourant.InitTexture();
				dAngleCourant+=dAngleEntreDeuxItems;
			}

			 TrieObjet3DParDistance();
		}

		/// <summary>
		/// Converts the angle to a point on the circle of radius 2.2. Horizontal mode uses (r cos,
		/// 0, r sin), so 90 degrees gives about (0, 0, 2.2). Vertical mode uses (0, -r cos, r sin),
		/// and mill mode uses (r cos, r sin, 0).
		/// </summary>
		protected Vector3D _clGetTranslationOffsetForCarouselAngle(double dAngle)
		{
			double dAnglerad=Math.PI*dAngle/180;
			
			double dX =dGetRayon()*Math.Cos(dAnglerad) ;
			double dY =dGetRayon()*Math.Sin(dAnglerad) ;
			//Toggle de X et -Y
			if(m_bModeMoulin)
				return new Vector3D(dX,dY,0);
			if(m_bVertical)
			    return new Vector3D(0,-dX,dY);
			return new Vector3D(dX,0,dY);

		}


		public double dGetRayon()
		{
			return m_dRayon;
		}

		#endregion
		#endregion

		#region Images
		public BitmapImage clGetImageFromWDBuffer(System.IntPtr pBuffer,Int64 nSize)
		{
			// Copies the unmanaged bytes into a managed array so the image decodes from a
			// MemoryStream that does not depend on the caller's buffer.
			byte[] aImage=new byte[nSize];
			Marshal.Copy(pBuffer,aImage,0,(int)nSize);
			MemoryStream clMemoryStream = new MemoryStream(aImage);

			BitmapImage clBitmapImage=new BitmapImage();
			clBitmapImage.BeginInit();
			clBitmapImage.StreamSource = clMemoryStream;
			clBitmapImage.EndInit();

			return	clBitmapImage;
		}

		// convertit le hbitmap en BitmapSource
		public BitmapSource clGetImageSourceFromHBitmap(System.IntPtr hBitmap ,int nLargeur,int nHauteur)
		{
			// The rectangle covers the whole bitmap from its origin; no palette is passed.
			System.Windows.Int32Rect win32Rect = new System.Windows.Int32Rect();
			win32Rect.X=0;
			win32Rect.Y=0;
			win32Rect.Width=nLargeur;
			win32Rect.Height=nHauteur;

			System.Windows.Media.Imaging.BitmapSource 
				pSource=System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
				hBitmap,System.IntPtr.Zero,win32Rect,
				BitmapSizeOptions.FromEmptyOptions()); 

			return pSource;
		}


		#endregion

		#region traitement d'erreurs
		/// <summary>
		/// Debug.Assert is compiled only in DEBUG builds, so the if checks that follow each XASSERT
		/// are what guard release builds.
		/// </summary>
		private static void XASSERT(
			System.Boolean bCondition)
		{
			Debug.Assert(bCondition);
		}

		private static void XASSERT(
			System.Boolean bCondition,System.String sMessage)
		{
			Debug.Assert(bCondition,sMessage);
		}
		#endregion

	}
}
