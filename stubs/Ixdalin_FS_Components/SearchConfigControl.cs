// Stand-in for Ixdalin_FS_Components.Core.SearchConfigControl, the Windows Forms editor of a camera's analytics
// (VCA) search configuration, which cannot be had here. It holds the config it was given and hands it back, and
// shows the image it was given; it does not edit rules. The style files are not read.
using System.Drawing;
using System.Windows.Forms;

namespace Ixdalin_FS_Components.Core
{
    public class SearchConfigControl : UserControl
    {
        private readonly PictureBox _picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        private byte[] _config = new byte[0];

        public SearchConfigControl(string styleFile, string backupStyleFile)
        {
            Controls.Add(_picture);
        }

        public void CreateVCAConfig(byte[] config)
        {
            _config = (byte[])(config ?? new byte[0]).Clone();
        }

        public void RetrieveVCAConfig(ref byte[] config)
        {
            config = (byte[])_config.Clone();
        }

        public void AddImageToVCA(Image image)
        {
            _picture.Image = image;
        }
    }
}
