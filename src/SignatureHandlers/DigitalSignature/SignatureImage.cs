/*
 * Immutable holder for a signature image: a data string with its pixel width, height and
 * resolution, all set once by the constructor and exposed read-only.
 */
using System.Drawing.Imaging;
using xyzmo.Sdk;
using xyzmo.Sdk.Biometric.Signature.Types.Binding;
using xyzmo.Sdk.Biometric.Signature.Types.Template;

namespace TeldaBex.SignatureHandlers.DigitalSignature
{
    internal class SignatureImage
    {
        public string Data { get; }
        public int Width { get; }
        public int Height { get; }
        public float Resolution { get; }

        public SignatureImage(string data, int width, int height, float resolution)
        {
            Data = data;
            Width = width;
            Height = height;
            Resolution = resolution;
        }
    }
}
