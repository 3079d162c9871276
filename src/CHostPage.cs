/*
 * Hosts one WPF element tree in a Grid and lets native code drive it by element name: it sets and
 * reads properties, invokes methods by reflection and subscribes to events. Each request first
 * looks the named element up in the logical tree under this grid, so content must be placed with
 * ChangeFils before any call. Every subscribed WPF event goes to _onWPFEvent, which, like
 * SimuleXAMLEvent, calls the native onXAMLEvent export with the pointer given at construction and
 * the element and event names. Most failures are recorded as an error number plus optional text
 * instead of being thrown.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Markup;
using System.Windows.Controls.Primitives;
using System.Reflection;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace wd160xaml
{
    public class CHostPage : Grid
    {
        /// <summary>
        /// Two imports of the same native export; only the one matching the process bitness is
        /// called, and P/Invoke loads a DLL on its first call.
        /// </summary>
        [DllImport("wd160obj.dll", EntryPoint = "onXAMLEvent", CharSet = CharSet.Ansi)]
        static extern void onXAMLEvent(IntPtr pChamp, [MarshalAs(UnmanagedType.LPStr)] string pszChampSource, [MarshalAs(UnmanagedType.LPStr)] string pszNomEvent );
        [DllImport("wd160obj64.dll", EntryPoint = "onXAMLEvent", CharSet = CharSet.Ansi)]
        static extern void onXAMLEvent64(IntPtr pChamp, [MarshalAs(UnmanagedType.LPStr)] string pszChampSource, [MarshalAs(UnmanagedType.LPStr)] string pszNomEvent );

        /// <summary>
        /// Opaque pointer from the native side, never dereferenced here; it is passed back as the
        /// first argument of each onXAMLEvent call.
        /// </summary>
        private IntPtr m_pPrivateObjPrj;
        private int m_nLastError;
        private string m_sLastErrorMessage;
        private bool m_bMode64Bits;

        public CHostPage(IntPtr pPrivateObjPrj)
        {
            m_pPrivateObjPrj = pPrivateObjPrj;
            // IntPtr is 8 bytes only in a 64-bit process, which selects wd160obj64.dll; otherwise
            // the flag stays false.
            if (IntPtr.Size==8)
                m_bMode64Bits = true;
        } 

        // changer le controle WPF pris en compte
        public void ChangeFils(UIElement clElement)
        {
            // Clearing first keeps the grid to one child and detaches the previous content, since
            // an element can have only one logical parent.
            Children.Clear();
            Children.Add(clElement);
        }

        // Ajoute un événement XAML qu'il faudra recopier dans WD
        public bool bAjouteEvenement (string sNomChamp,string sNomEvent)
        {
            // FindLogicalNode searches this grid and its descendants by Name; null also covers a
            // node that is not a FrameworkElement.
            FrameworkElement cChamp = LogicalTreeHelper.FindLogicalNode(this,sNomChamp) as FrameworkElement;
            if (cChamp==null)
            {
                _SetLastError(nNUMERR.PROPNONTROUVE);
                return false;
            }
          
            // pas d'événement WPF pour la sélection du CChampListe3D : la liste le simule vers cette page
            if (cChamp is CChampListe3D && sNomEvent==CChampListe3D.sNOMEVE_SELECTION)
            {
                ((CChampListe3D)cChamp).m_clMainPage = this;
                return true;
            }

            var descCollection = TypeDescriptor.GetEvents(cChamp);
            // Event names match case-insensitively, so click finds Click.
            EventDescriptor prop = descCollection.Find(sNomEvent, true);  
            // le gestionnaire prend le type de l'événement (souris, clavier...) dont les arguments dérivent de RoutedEventArgs
            Delegate clGestionnaire = (prop==null) ? null : Delegate.CreateDelegate(prop.EventType,this,new System.Windows.RoutedEventHandler(this._onWPFEvent).Method,false);
            if (clGestionnaire!=null)
            {
                // Subscribing the same event twice adds two handlers, so native code would be
                // notified twice.
                prop.AddEventHandler(cChamp,clGestionnaire);
                return true;
            }
            
            return false;
        }

		// Change la valeur d'une propriété pour un champ donné
        // donne la dernière erreur survenue
        public bool bSetPropriete(string sNomChamp,string sNomProp,object clValeur)
		{
            FrameworkElement cChamp = LogicalTreeHelper.FindLogicalNode(this,sNomChamp) as FrameworkElement;
            if (cChamp==null)
            {
                _SetLastError(nNUMERR.CHAMPNONTROUVE);
                return false;
            }
            PropertyDescriptorCollection propCollection = TypeDescriptor.GetProperties(cChamp);
            PropertyDescriptor prop = propCollection.Find(sNomProp, true);  
            if (prop==null)
            {
                _SetLastError(nNUMERR.CHAMPNONTROUVE);
                return false;
            }

            // en fonction du champ en entrée et du champ cible on va faire une conversion particulière
            // exemple un brush c'est un int en sortie d'appel
            Object clOBJValue;
            // An integer colour is read as red in the low byte, green in the next and blue in the
            // third, ignoring the top byte.
            if (prop.Converter is BrushConverter && clValeur is System.Int32)
            {
                Int32 nCouleur = (Int32)clValeur;
                // -1 sets the brush to null, which clears it.
                if (nCouleur==-1)
                    clOBJValue = null;
                else
                {
                    // Example: 0x00FF8000 gives R=0, G=0x80 (128), B=0xFF (255).
                    byte bR = (byte )(nCouleur & 0x0FF);
                    byte bG = (byte)((nCouleur & 0x0FF00)>>8);
                    byte bB = (byte)((nCouleur & 0x0FF0000)>>16);
                    clOBJValue = new SolidColorBrush(Color.FromRgb(bR,bG,bB));
                    
                }
            }
            else
            if  (prop.PropertyType==clValeur.GetType())
                clOBJValue = clValeur;
            else
                clOBJValue = prop.Converter.ConvertFrom(clValeur);

            // Values already of the property type are set as is; others go through the property's
            // TypeConverter, e.g. the string 12 to a double Width. A null value fails at GetType.
            // Conversion and setter exceptions are not caught here; CWPFControlInHwnd.bSetProp
            // catches them.
            prop.SetValue(cChamp, clOBJValue);
            return true;
        }

        // Récupère la valeur d'une propriété pour un champ donné
        // donne la dernière erreur survenue
        public object GetPropriete(string sNomChamp,string sNomProp)
		{
            FrameworkElement cChamp = LogicalTreeHelper.FindLogicalNode(this,sNomChamp) as FrameworkElement;
            if (cChamp==null)
            {
                _SetLastError(nNUMERR.CHAMPNONTROUVE,sNomChamp);
                // On failure an empty string is returned, and the missing name is kept as the
                // error text.
                return "";
            }
            PropertyDescriptorCollection propCollection = TypeDescriptor.GetProperties(cChamp);
            PropertyDescriptor prop = propCollection.Find(sNomProp, true);  
            if (prop==null)
            {
                _SetLastError(nNUMERR.PROPNONTROUVE,sNomProp);
                return "";
            }
            // The raw value is returned and may be null; the caller formats it.
            Object clValeur = prop.GetValue(cChamp);
            return clValeur;
        }

	
		// appelle une méthode
        public bool bAppelMethode(string sNomChamp,string sNomMethode,Object [] TabParametres)
		{
            FrameworkElement cChamp = LogicalTreeHelper.FindLogicalNode(this,sNomChamp) as FrameworkElement;
            if (cChamp==null)
            {
                _SetLastError(nNUMERR.CHAMPNONTROUVE);
                return false;
            }
            Type oType = cChamp.GetType();
            // la surcharge est choisie selon les types des paramètres empilés
            Type[] TabTypes = (TabParametres==null) ? Type.EmptyTypes : Array.ConvertAll(TabParametres, clParam => (clParam==null) ? typeof(object) : clParam.GetType());
            // GetMethod picks the public overload whose parameters accept these types. Pushed
            // values 5 and "a" give (Int32, String). A null argument is typed object, so it
            // matches only an object parameter at that position.
            MethodInfo mi = oType.GetMethod(sNomMethode,TabTypes);
            if (mi==null)
            {
                _SetLastError(nNUMERR.METHODENONTROUVE);
                return false;
            }
            try
            {
                // A missing or empty array invokes a parameterless method.
                if (TabParametres==null || TabParametres.Length==0)
                    mi.Invoke(cChamp,null);
                else
                    mi.Invoke(cChamp,TabParametres);   
            }
            catch (System.Exception e)
            {
                // Invoke wraps exceptions thrown by the target, so the stored message is the
                // wrapper's.
                _SetLastError(nNUMERR.METHODEEXECPTION,e.Message);
                XASSERT(false,e.Message);
                return false;
            }
            return true;
        }

        
        // Agrege l'evenement WPF
        protected void _onWPFEvent(object clSender,RoutedEventArgs clArgs)
        {
            try
            {
                // A sender that is not a FrameworkElement leaves cSourceChamp null. The resulting
                // exception, like any from the native call, is swallowed, so WPF event dispatch
                // goes on.
                FrameworkElement cSourceChamp = clSender as FrameworkElement;

                String sNomChamp = cSourceChamp.Name;
                // The routed event's own name is sent, whatever handler type was used to
                // subscribe.
                String sNomEvent = clArgs.RoutedEvent.Name;
                if  (m_bMode64Bits)
                    onXAMLEvent64(m_pPrivateObjPrj,sNomChamp,sNomEvent);
                else
                    onXAMLEvent(m_pPrivateObjPrj,sNomChamp,sNomEvent);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Notifies native code for a given element and event name without any WPF event; unlike
        /// _onWPFEvent, exceptions reach the caller.
        /// </summary>
        public void SimuleXAMLEvent(FrameworkElement clChamp,string sNomEvent)
		{
            String sNomChamp = clChamp.Name;
            if  (m_bMode64Bits)
                onXAMLEvent64(m_pPrivateObjPrj,sNomChamp,sNomEvent);
            else
                onXAMLEvent(m_pPrivateObjPrj,sNomChamp,sNomEvent);
		}

		// Memorise l'erreur la plus récente pour le sGetLastError
        private void _SetLastError(nNUMERR nNumErr)
        {
            // Each failure overwrites the previous error; nothing clears it on success.
            m_nLastError = (int)nNumErr;
            m_sLastErrorMessage = "";
        }
        private void _SetLastError(nNUMERR nNumErr,string sMoreInfo)
		{
            m_nLastError = (int)nNumErr;
            m_sLastErrorMessage = sMoreInfo;
		}
       
        /// <summary>
        /// Empty bodies, so these checks have no effect at run time.
        /// </summary>
        private static void  XASSERT(bool bCondition)
        {}
        private static void  XASSERT(bool bCondition,string sMessage)
        {}

    }
}
