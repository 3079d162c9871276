// Exemple : joue le rôle de l'hôte WinDev (fenêtre, boucle de messages, appels du runtime)
// et ne passe que par CWPFControlInHwnd, comme lui.
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using wd160xaml;

namespace wd160xaml.Exemple
{
    static class Program
    {
        /// <summary>
        /// Win32 window style bits. They are combined with OR into 0x50000000 to make the page a
        /// visible child of the form.
        /// </summary>
        const int WS_CHILD = 0x40000000;
        const int WS_VISIBLE = 0x10000000;

        // XAML tel que WinDev le génère pour les champs de la fenêtre
        const string sXAML = @"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
      xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
      xmlns:wd='clr-namespace:wd160xaml;assembly=wd160xaml'>
  <Grid.ColumnDefinitions><ColumnDefinition /><ColumnDefinition /></Grid.ColumnDefinitions>
  <Grid.RowDefinitions><RowDefinition /><RowDefinition Height='Auto' /></Grid.RowDefinitions>
  <wd:CChampListe3D x:Name='Carrousel' Width='500' Height='300'>
    <wd:CChampListe3D.Resources>
      <Model3DGroup x:Key='MeshDeBasePourItem3D'>
        <GeometryModel3D><GeometryModel3D.Geometry>
          <MeshGeometry3D Positions='-0.5,-0.5,0 0.5,-0.5,0 0.5,0.5,0 -0.5,0.5,0' TriangleIndices='0 1 2 0 2 3' TextureCoordinates='0,1 1,1 1,0 0,0' />
        </GeometryModel3D.Geometry></GeometryModel3D>
      </Model3DGroup>
    </wd:CChampListe3D.Resources>
    <wd:CChampListe3D.Template>
      <ControlTemplate TargetType='wd:CChampListe3D'>
        <Grid Background='Transparent'>
          <Viewport3D><Viewport3D.Camera><PerspectiveCamera Position='0,1.5,10' LookDirection='0,-1.5,-10' /></Viewport3D.Camera></Viewport3D>
        </Grid>
      </ControlTemplate>
    </wd:CChampListe3D.Template>
  </wd:CChampListe3D>
  <wd:CChampCube3D x:Name='Cube' Grid.Column='1' Width='300' Height='300'>
    <wd:CChampCube3D.Resources>
      <Model3DGroup x:Key='MeshDuCube3D'>
        <GeometryModel3D><GeometryModel3D.Material><DiffuseMaterial Brush='SteelBlue' /></GeometryModel3D.Material><GeometryModel3D.Geometry>
          <MeshGeometry3D Positions='-1,-1,1 1,-1,1 1,1,1 -1,1,1' TriangleIndices='0 1 2 0 2 3' TextureCoordinates='0,1 1,1 1,0 0,0' />
        </GeometryModel3D.Geometry></GeometryModel3D>
        <GeometryModel3D><GeometryModel3D.Material><DiffuseMaterial Brush='IndianRed' /></GeometryModel3D.Material><GeometryModel3D.Geometry>
          <MeshGeometry3D Positions='1,-1,-1 -1,-1,-1 -1,1,-1 1,1,-1' TriangleIndices='0 1 2 0 2 3' TextureCoordinates='0,1 1,1 1,0 0,0' />
        </GeometryModel3D.Geometry></GeometryModel3D>
        <GeometryModel3D><GeometryModel3D.Material><DiffuseMaterial Brush='SeaGreen' /></GeometryModel3D.Material><GeometryModel3D.Geometry>
          <MeshGeometry3D Positions='1,-1,1 1,-1,-1 1,1,-1 1,1,1' TriangleIndices='0 1 2 0 2 3' TextureCoordinates='0,1 1,1 1,0 0,0' />
        </GeometryModel3D.Geometry></GeometryModel3D>
        <GeometryModel3D><GeometryModel3D.Material><DiffuseMaterial Brush='Goldenrod' /></GeometryModel3D.Material><GeometryModel3D.Geometry>
          <MeshGeometry3D Positions='-1,-1,-1 -1,-1,1 -1,1,1 -1,1,-1' TriangleIndices='0 1 2 0 2 3' TextureCoordinates='0,1 1,1 1,0 0,0' />
        </GeometryModel3D.Geometry></GeometryModel3D>
        <GeometryModel3D><GeometryModel3D.Material><DiffuseMaterial Brush='Orchid' /></GeometryModel3D.Material><GeometryModel3D.Geometry>
          <MeshGeometry3D Positions='-1,1,1 1,1,1 1,1,-1 -1,1,-1' TriangleIndices='0 1 2 0 2 3' TextureCoordinates='0,1 1,1 1,0 0,0' />
        </GeometryModel3D.Geometry></GeometryModel3D>
        <GeometryModel3D><GeometryModel3D.Material><DiffuseMaterial Brush='SlateGray' /></GeometryModel3D.Material><GeometryModel3D.Geometry>
          <MeshGeometry3D Positions='-1,-1,-1 1,-1,-1 1,-1,1 -1,-1,1' TriangleIndices='0 1 2 0 2 3' TextureCoordinates='0,1 1,1 1,0 0,0' />
        </GeometryModel3D.Geometry></GeometryModel3D>
      </Model3DGroup>
    </wd:CChampCube3D.Resources>
    <wd:CChampCube3D.Template>
      <ControlTemplate TargetType='wd:CChampCube3D'>
        <Viewport3D><Viewport3D.Camera><PerspectiveCamera Position='0,0,6' LookDirection='0,0,-1' /></Viewport3D.Camera></Viewport3D>
      </ControlTemplate>
    </wd:CChampCube3D.Template>
  </wd:CChampCube3D>
  <Button x:Name='Bouton' Grid.Row='1' Grid.ColumnSpan='2' Content='Bouton' />
</Grid>";

        /// <summary>
        /// WinForms and WPF both need the main thread to run in a single-threaded apartment, so
        /// this attribute is required.
        /// </summary>
        [STAThread]
        static void Main(string[] TabArguments)
        {
            // la fenêtre de WinDev, où le champ XAML est une fenêtre fille
            Form clFenetre = new Form();
            clFenetre.Text = "wd160xaml";
            clFenetre.ClientSize = new Size(820, 340);
            CWPFControlInHwnd clChamp = new CWPFControlInHwnd();
            // Reading clFenetre.Handle forces the form's native window to exist before it is
            // shown. The page is then created over the whole client area, 820 by 340.
            clChamp.hCreatePage(clFenetre.Handle, IntPtr.Zero, WS_CHILD | WS_VISIBLE, 0, 0, clFenetre.ClientSize.Width, clFenetre.ClientSize.Height);
            // Keeps the child page the same size as the client area every time the form is
            // resized.
            clFenetre.Resize += (clSender, clArgs) => clChamp.SetSize(clFenetre.ClientSize.Width, clFenetre.ClientSize.Height);
            clFenetre.FormClosed += (clSender, clArgs) => clChamp.Term();

            // Carousel mode needs exactly one argument, equal to caroussel. With two arguments,
            // such as caroussel a.png, both are taken as image paths on the XAML path.
            bool bCaroussel = TabArguments.Length == 1 && TabArguments[0] == "caroussel";
            // The ternary picks one setup call. If it returns false, the last error is printed and
            // Main returns before Application.Run, so the window never appears.
            if (!(bCaroussel ? clChamp.bSetCaroussel() : clChamp.bSetXAMLCode(sXAML)))
            {
                Console.WriteLine(clChamp.sGetLastError());
                return;
            }
            // The fields named Carrousel, Cube and Bouton are declared in sXAML, so they are
            // filled only when that XAML was loaded.
            if (!bCaroussel)
                RemplitChamps(clChamp, TabArguments);

            Application.Run(clFenetre);
        }

        /// <summary>
        /// Each argument is an image file. Its full path and file name feed the carousel, and the
        /// first image also goes to the cube. Items must all be added before Rebuild3D is called.
        /// </summary>
        static void RemplitChamps(CWPFControlInHwnd clChamp, string[] TabImages)
        {
            foreach (string sImage in TabImages)
            {
                // A relative path is resolved against the current directory. The file name becomes
                // the item label and the full path is the image source.
                string sChemin = Path.GetFullPath(sImage);
                Appelle(clChamp, "Carrousel", "ListeAjoute", Path.GetFileName(sChemin), sChemin);

                // WinDev donne aussi une image depuis sa mémoire
                byte[] aImage = File.ReadAllBytes(sChemin);
                // The file bytes are copied into unmanaged memory, so the image can be handed over
                // as a pointer plus a byte count.
                IntPtr pImage = Marshal.AllocHGlobal(aImage.Length);
                Marshal.Copy(aImage, 0, pImage, aImage.Length);
                // The same image is added a second time from memory, with " (mémoire)" appended to
                // its label. The length is boxed as a long.
                Appelle(clChamp, "Carrousel", "ListeAjouteImgMem", Path.GetFileName(sChemin) + " (mémoire)", pImage, (long)aImage.Length);
                // Matching is by string value, so any later argument equal to the first one also
                // reaches the cube.
                if (sImage == TabImages[0])
                {
                    // The cube gets the first image twice: once by file path, then once from the
                    // memory buffer.
                    Appelle(clChamp, "Cube", "bSetImage", sChemin, 0);
                    Appelle(clChamp, "Cube", "bSetImageImgMem", pImage, (long)aImage.Length, 3);
                }
                // The buffer is freed at the end of each iteration, after every call that received
                // it has returned.
                Marshal.FreeHGlobal(pImage);
            }
            // With no arguments, the carousel still gets three items, Item 1 to Item 3, each with
            // an empty path.
            if (TabImages.Length == 0)
                for (int i = 1; i <= 3; i++)
                    Appelle(clChamp, "Carrousel", "ListeAjoute", "Item " + i, "");

            Appelle(clChamp, "Carrousel", "Rebuild3D");
            Appelle(clChamp, "Carrousel", "InitRotationAuto");
            Appelle(clChamp, "Cube", "InitRotationAuto");

            // The value 0x00A0FF splits as BB=00, GG=A0 and RR=FF, which gives red 255, green 160
            // and blue 0.
            clChamp.bSetProp("Bouton", "Background", 0x00A0FF); // couleur WinDev 0xBBGGRR : orange
            // Writes 1 to nValeur, then reads the value back through GetProp and prints it.
            clChamp.bSetProp("Carrousel", "nValeur", 1);
            Console.WriteLine("nValeur = " + clChamp.GetProp("Carrousel", "nValeur"));

            // Registers the click on the button and the carousel's selection event with the page.
            clChamp.bAjouteEvenement("Bouton", "Click");
            clChamp.bAjouteEvenement("Carrousel", CChampListe3D.sNOMEVE_SELECTION);
        }

        // empile les paramètres puis appelle la méthode, comme le runtime WinDev
        static void Appelle(CWPFControlInHwnd clChamp, string sNomChamp, string sNomMethode, params object[] TabParametres)
        {
            // Parameters are pushed in argument order before the call. With no parameters, nothing
            // is pushed.
            foreach (object clParametre in TabParametres)
                clChamp.PushParamAvantAppelMethode(clParametre);
            // A failed call is only printed, and the caller carries on with the next step.
            if (!clChamp.bAppelMethode(sNomChamp, sNomMethode))
                Console.WriteLine(sNomChamp + "." + sNomMethode + " : échec");
        }
    }
}
