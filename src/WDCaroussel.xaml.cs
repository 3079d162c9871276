using System;
using System.Windows;
using System.Windows.Controls;

namespace wd160xaml
{
    // Caroussel de démo ou de tests, affiché par CWPFControlInHwnd.bSetCaroussel
    public partial class WDCaroussel : UserControl
    {
        public WDCaroussel()
        {
            InitializeComponent();
            // The hover label is handed to the list before it loads.
            m_clListe.m_clLibelleSurvol = m_clLibelleSurvol;
            // après le Loaded de la liste, qui a trouvé son Viewport3D
            m_clListe.Loaded += new RoutedEventHandler(_OnListeLoaded);
        }

        private void _OnListeLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first stops a later Loaded, for example after reparenting, from adding
            // eight more items.
            m_clListe.Loaded -= new RoutedEventHandler(_OnListeLoaded);
            // Adds eight items, "Elément 1" to "Elément 8", each with an empty image name.
            for (int i = 1; i <= 8; i++)
                m_clListe.ListeAjoute("Elément " + i, "");
            m_clListe.Rebuild3D();
            m_clListe.InitRotationAuto();
        }
    }
}
