namespace wd160xaml {
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    // Outils communs aux champs XAML : image venant d'un buffer WinDev, recherche du Viewport3D
    public static class CWDXamlUtil {

        // Copie l'image du buffer mémoire de WinDev dans une BitmapImage
        public static BitmapImage clGetImageFromWDBuffer(System.IntPtr pBuffer, Int64 nSize) {
            // The bytes are copied into a managed array, so the bitmap no longer reads the native
            // buffer once this returns.
            byte[] aImage = new byte[nSize];
            Marshal.Copy(pBuffer, aImage, 0, (int)nSize);

            BitmapImage clBitmapImage = new BitmapImage();
            clBitmapImage.BeginInit();
            clBitmapImage.StreamSource = new MemoryStream(aImage);
            clBitmapImage.EndInit();
            return clBitmapImage;
        }

        // Recherche recursive du premier Viewport3D dans l'arbre visuel
        public static FrameworkElement clFindViewport3D(Visual clParent) {
            // Searches depth-first and returns the first Viewport3D met in child order, or null
            // when there is none.
            int nNbEnfants = VisualTreeHelper.GetChildrenCount(clParent);
            for (int i = 0; i < nNbEnfants; i++) {
                Visual clEnfant = VisualTreeHelper.GetChild(clParent, i) as Visual;
                if (clEnfant is Viewport3D)
                    return clEnfant as FrameworkElement;

                FrameworkElement clTrouve = clFindViewport3D(clEnfant);
                if (clTrouve != null)
                    return clTrouve;
            }
            return null;
        }
    }
}
