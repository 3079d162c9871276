/*
 * Wraps a WPF page in a Win32 child window so a native host can embed it by handle and drive it
 * through simple calls. hCreatePage must run first: it builds the HwndSource, makes a CHostPage
 * its root visual and sets m_bCree. Every other public method except Term, sGetLastError and
 * PushParamAvantAppelMethode returns early while that flag is false. Content is then loaded with
 * bSetXAMLCode or bSetCaroussel, and property, event and method requests are forwarded to the page
 * by element name. Method arguments arrive one at a time through PushParamAvantAppelMethode and
 * are consumed and cleared by bAppelMethode.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.IO;
namespace wd160xaml
{
    public class CWPFControlInHwnd
    {
        // variables privées  
        private CHostPage m_clHostedPage;
        /// <summary>
        /// Owns the Win32 window; its Handle is what the native side embeds.
        /// </summary>
        private HwndSource m_clHwndSource;
        /// <summary>
        /// Text of the last failed load or forwarded call. Lookup failures inside CHostPage are
        /// recorded there and do not appear here.
        /// </summary>
        private string m_czLastError;
        private bool m_bCree;
        /// <summary>
        /// Arguments gathered for the next bAppelMethode, in push order; null when none are
        /// pending.
        /// </summary>
        private object[] m_clTabParametres;
        
        public CWPFControlInHwnd()
        {
            m_bCree = false;
        }

        // retourne le handle de la fenêtre
        public  IntPtr hCreatePage(IntPtr hParent,IntPtr pChampOBJ,int dwStyle,int nX,int nY,int nWidth,int nHeight)
        {
            XASSERT(!m_bCree);
            // The string is the window name. Position and size are relative to hParent, and
            // dwStyle is passed straight through as the Win32 window style.
            HwndSourceParameters cHWNDParameters = new HwndSourceParameters("WPF2WDHwndWrapper");
            cHWNDParameters.PositionX = nX;
            cHWNDParameters.PositionY= nY;
            cHWNDParameters.Height = nHeight;
            cHWNDParameters.Width = nWidth;
            cHWNDParameters.ParentWindow = hParent;
            cHWNDParameters.WindowStyle = dwStyle;
            m_clHwndSource = new HwndSource(cHWNDParameters);

            // pChampOBJ is handed to the page, which passes it back to native code with each
            // event.
            m_clHostedPage = new CHostPage(pChampOBJ);
            m_clHwndSource.RootVisual = m_clHostedPage;

            IntPtr hHandle =m_clHwndSource.Handle;

            m_bCree = true;
            return hHandle;
        }
        // renvoie l'erreur de la dernière opération
        public string sGetLastError()
        {
            return m_czLastError;
        }

        // reset l'erreur courante
        private void _RAZError()
        {
            m_czLastError="";
        }
        // Charge un visual à l'intérieur de ce hwnd
        public bool bSetXAMLCode(string czXAMLText)
        {
            // XASSERT does nothing, so the m_bCree test below is the real guard; the same holds in
            // every method.
            XASSERT(m_bCree);
            if (!m_bCree)
                return false;
            _RAZError();
            
            MemoryStream cStreamPage = new MemoryStream();
            StreamWriter cWriter = new StreamWriter(cStreamPage);
            cWriter.Write(czXAMLText);
            // StreamWriter buffers text, so Flush moves it into the memory stream. Rewinding to 0
            // lets XamlReader read from the start instead of the end.
            cWriter.Flush();
            cStreamPage.Flush();
            cStreamPage.Position = 0;

            try
            {
                // A root that is not a UIElement makes the cast throw; the general catch records
                // that message.
                UIElement cNewPage = (UIElement)XamlReader.Load(cStreamPage);
                if (cNewPage==null)
                    return false;
                // The old content is replaced only after a successful load, so a failed parse
                // leaves the page as it was.
                m_clHostedPage.ChangeFils(cNewPage);
            }
            catch(XamlParseException ex)
            {
                // erreur de parsing XAML
                m_czLastError = ex.Message;
                return false;
            }
            catch(System.Exception ex)
            {
                // autre erreur
                m_czLastError = ex.Message;
                return false;
            }
            return true;
        }
        // fait apparaitre un controle style caroussel à des fin de démo ou tests
        public bool  bSetCaroussel()
        {
            XASSERT(m_bCree);
            if (!m_bCree)
                return false;
            _RAZError();
            try
            {
                // instancie une page en XAML
                WDCaroussel clCaroussel = new WDCaroussel();
                // Replaces whatever content was loaded before.
                m_clHostedPage.ChangeFils(clCaroussel);
            }
            catch(System.Exception ex)
            {
                m_czLastError = ex.Message;
                return false;
            }

            return true;
        }

        public void Term()
        {
            if (m_clHostedPage!=null)
                m_clHostedPage=null;
            if (m_clHwndSource!=null)
                m_clHwndSource=null;
            // Dropping the references and clearing m_bCree makes later calls return early, and
            // lets hCreatePage build a new window.
            m_bCree =false;
        }

     	// Modifie la taille du hwnd à la taille donnée
		// le contenu doit s'adapter tout seul
        public void SetSize (int nLargeur,int nHauteur)
        {
            XASSERT(m_bCree);
            if (!m_bCree)
                return;
            // WidthAndHeight makes the window follow its root visual's size, so a 300 by 200 page
            // yields a 300 by 200 window.
            m_clHwndSource.SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
            m_clHostedPage.Width = nLargeur;
            m_clHostedPage.Height = nHauteur;
        }
 
        public bool bAjouteEvenement(string sNomChamp,string sNomEvent)
        {
            XASSERT(m_bCree);
            if (!m_bCree)
                return false;
            XASSERT(m_clHostedPage!=null);
            return m_clHostedPage.bAjouteEvenement(sNomChamp,sNomEvent);
        }


		// Change la valeur d'une propriété pour un champ donné
        //donne la dernière erreur survenue
        public bool bSetProp(string sNomChamp,string sNomProp,object  Valeur)
        {
            XASSERT(m_bCree);
            if (!m_bCree)
                return false;
            XASSERT(m_clHostedPage!=null);

            try
            {
                // Conversion and setter exceptions escape bSetPropriete and become false here,
                // with their message kept.
                return m_clHostedPage.bSetPropriete(sNomChamp,sNomProp,Valeur);
            }
            catch (System.Exception ex)
            {
                m_czLastError = ex.Message;
                return false;
            }
        }
        // Recupére  la valeur d'une propriété pour un champ donné
        //donne la dernière erreur survenue
        public string GetProp(string sNomChamp,string sNomProp)
        {
            XASSERT(m_bCree);
            if (!m_bCree)
                return "";
            XASSERT(m_clHostedPage!=null);
            try
            {
                Object clValeur = m_clHostedPage.GetPropriete(sNomChamp,sNomProp);
                // A failed lookup returns "", which stays "". A null property value lands in the
                // catch and returns null.
                return clValeur.ToString();
                
            }
            catch (System.Exception ex)
            {
                m_czLastError = ex.Message;
                return null;
            }
        }

        // mémorise les paramétres à envoyer pour l'appel de méthode
        public void PushParamAvantAppelMethode(object Parametres)
        {
            // The array grows by one per call with the old contents copied: pushing 5 then "a"
            // gives {5, "a"}, the target's parameter order.
            if (m_clTabParametres==null)
            {
                m_clTabParametres = new object [1];
                m_clTabParametres[0]=Parametres;
            }
            else
            {
                int nNumEl;
                nNumEl = m_clTabParametres.Length;
                
                Object [] TabTemp;
                TabTemp = new object [nNumEl+1];
                m_clTabParametres.CopyTo(TabTemp,0);
                TabTemp [nNumEl] = Parametres;
                m_clTabParametres = TabTemp;


            }
        }
        // appelle une méthode sur le champ
        public bool bAppelMethode(string sNomChamp,string sNomMethode)
        {
            XASSERT(m_bCree);
            if (!m_bCree)
            {
                // Pending arguments are dropped even when not created, so they cannot carry over
                // into a later call.
                m_clTabParametres = null;
                return false;
            }
            XASSERT(m_clHostedPage!=null);
            // The arguments are cleared whatever the outcome, so each call needs its own pushes.
            bool bRetour = m_clHostedPage.bAppelMethode(sNomChamp,sNomMethode,m_clTabParametres);
            m_clTabParametres = null; // resetté après appel
            return bRetour;
        }
        private static void  XASSERT(bool bCondition)
        {}
        private static void  XASSERT(bool bCondition,string sMessage)
        {}


  
    }
}
