// Replaces QrCode.Net, which isn't served here: the members QRCodeEncoder calls, encoding handed on to QRCoder.
using QRCoder;
using QRCoder.Exceptions;

namespace Gma.QrCodeNet.Encoding
{
    public enum ErrorCorrectionLevel
    {
        H = QRCodeGenerator.ECCLevel.H
    }

    public class QrCode
    {
        /// <summary>
        /// The symbol alone, without a quiet zone: true where a module is dark, indexed [row, column].
        /// </summary>
        public bool[,] Matrix { get; private set; }

        internal QrCode(bool[,] matrix)
        {
            Matrix = matrix;
        }
    }

    public class QrEncoder
    {
        /// <summary>
        /// The quiet zone that QRCoder puts round each side of its module matrix.
        /// </summary>
        private const int QuietZone = 4;

        private readonly ErrorCorrectionLevel m_Level;

        public QrEncoder(ErrorCorrectionLevel level)
        {
            m_Level = level;
        }

        /// <summary>
        /// Returns false, with no code, where the text is too long for a QR code at this level.
        /// </summary>
        public bool TryEncode(string content, out QrCode qrCode)
        {
            qrCode = null;
            QRCodeData data;
            try
            {
                data = QRCodeGenerator.GenerateQrCode(content, (QRCodeGenerator.ECCLevel)m_Level);
            }
            catch (DataTooLongException)
            {
                return false;
            }

            int size = data.ModuleMatrix.Count - 2 * QuietZone;
            var matrix = new bool[size, size];
            for (int row = 0; row < size; row++)
            {
                for (int column = 0; column < size; column++)
                {
                    matrix[row, column] = data.ModuleMatrix[row + QuietZone][column + QuietZone];
                }
            }
            qrCode = new QrCode(matrix);
            return true;
        }
    }
}
