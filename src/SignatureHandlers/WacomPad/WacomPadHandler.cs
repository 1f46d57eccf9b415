/*
 * Signs a workstep with a handwritten signature captured on a Wacom pad. Sign licenses the pad
 * SDK, unlocks the workstep, rejects finished or partly signed ones and requires exactly one
 * signature field of image or biometric type. It then asks the server for a SHA-256 document hash,
 * binds it to the capture, runs the pad session through WacomDriver, and turns the captured XML
 * and rendered bitmap into a Signature through GetSignatureConfig before signing and finishing the
 * workstep. Workstep and transaction data come from the cached base-class properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Security.Cryptography;
using xyzmo.WorkstepController.Types;
using xyzmo.WorkstepController.Types.Enums;
using TeldaBex.SSP;
using xyzmo.Sdk.Biometric.Signature.Types.Binding;
using xyzmo.Sdk.CryptoUtilities.Digests;

namespace TeldaBex.SignatureHandlers.WacomPad
{
    class WacomPadHandler : BaseSignatureHandler
    {
        public WacomPadHandler(string workstepId, string url, string eSigUrl) : base(workstepId, url, eSigUrl) {  }

        /// <summary>
        /// Builds the signature sent to the server: the PNG image fitted into the field, its page
        /// and position, the field id, the UTC time and, for biometric fields, the capture XML.
        /// </summary>
        private Signature GetSignatureConfig(Sig signature, string xmlString, Bitmap signatureImage)
        {
            float scaleX = signature.Position.Width / signatureImage.Width;
            float scaleY = signature.Position.Height / signatureImage.Height;
            // Taking the smaller ratio keeps the image's aspect ratio and makes it fit inside the
            // field in both directions.
            float scale = Math.Min(scaleX, scaleY);

            var size = new SizeF(signatureImage.Width * scale, signatureImage.Height * scale);

            // Leftover space is split evenly to center the image; a 50-unit-high image in a
            // 100-unit-high field starts 25 units below the field's top.
            float x = signature.Position.X + (signature.Position.Width - size.Width) / 2;
            float y = signature.Position.Y + (signature.Position.Height - size.Height) / 2;

            PointF location = new PointF(x, y);

            using (MemoryStream ms = new MemoryStream())
            {
                signatureImage.Save(ms, ImageFormat.Png);
                byte[] byteImage = ms.ToArray();

                // PageNumber is nullable and read through Value, so a field without a page number
                // throws here; subtracting one maps page 1 to position page 0.
                var sigConfig = new Signature()
                {
                    SignatureImage = Convert.ToBase64String(byteImage),//Converting Byte to Base64String  
                    PositionPage = signature.PageNumber.Value - 1,
                    Position = new RectangleF(location, size),
                    PositionReferenceCorner = ReferenceCorners.LeftUpper,
                    SigFieldId = signature.Id,
                    LocalTimeInUtc = DateTime.UtcNow,
                };

                // With a list of allowed types, a biometric Signature type wins and sends its type
                // id together with the capture XML; only if none exists does an image type send
                // its id, with no biometric data attached.
                if (signature.AllowedSigs != null)
                {
                    var sig = signature.AllowedSigs.FirstOrDefault(s => s.SigType == Sig.SigTypes.Signature);
                    if (sig != null)
                    {
                        sigConfig.AdditionalInformation.Add(new KeyValuePair<string, string>("sigTypeId", sig.AllowedSigTypeId));
                        sigConfig.EncryptedSignatureDataContainer = xmlString;
                    }
                    else
                    {
                        var sigPic = signature.AllowedSigs.FirstOrDefault(s => s.SigType == Sig.SigTypes.SignatureImage);
                        if (sigPic != null)
                        {
                            sigConfig.AdditionalInformation.Add(new KeyValuePair<string, string>("sigTypeId", sigPic.AllowedSigTypeId));
                        }
                    }
                }
                else
                {
                    // Without a list, the field's own type decides, and an image-only field gets
                    // just the picture.
                    if (signature.SigType == Sig.SigTypes.Signature)
                    {
                        sigConfig.EncryptedSignatureDataContainer = xmlString;
                    }
                }


                return sigConfig;
            }
        }

        /// <summary>
        /// A workstep that already carries applied signatures but is not yet finished is finished
        /// here and still reported as already signed, so no second signature is added.
        /// </summary>
        protected override void FinishPartial()
        {
            base.FinishPartial();
            if (WorkstepInformation.WorkstepStatus.AppliedSignatures > 0)
            {
                XyzmoService.FinishWorkstep(WorkstepId, TransactionInfo);
                throw new TeldaBexException(BrarerixErrorCodes.WRK_ALREADY_SIGNED, "Document already signed!");
            }
        }

        /// <summary>
        /// The license is set before the pad is used, and authentication runs before the workstep
        /// checks because Authenticate reloads the workstep information.
        /// </summary>
        public override void Sign()
        {
            WacomDriver.SetLicense(Url);

            Authenticate();
            FinishPartial();

            if (WorkstepInformation.SignatureTemplate.Sigs.Count != 1)
                throw new TeldaBexException(BrarerixErrorCodes.WRK_MULTIPLE_SIGNATURES, "One signature expected!");

            var sig = WorkstepInformation.SignatureTemplate.Sigs[0];

            if (sig.AllowedSigs != null)
            {
                // Any image or biometric type is enough here; GetSignatureConfig chooses between
                // them later.
                if (!sig.AllowedSigs.Any(x => x.SigType == Sig.SigTypes.SignatureImage || x.SigType == Sig.SigTypes.Signature))
                    throw new TeldaBexException(BrarerixErrorCodes.WRK_PAD_SIGTYPE, "Picture or biometric signature type is required for signature!");
            }
            else if (sig.SigType != Sig.SigTypes.SignatureImage && sig.SigType != Sig.SigTypes.Signature)
                throw new TeldaBexException(BrarerixErrorCodes.WRK_PAD_SIGTYPE, "Picture or biometric signature type is required for signature!");

            var hashData = XyzmoService.DocumentHashForBinding(WorkstepId, "Sha256", TransactionInfo);

            XmlDocument doc = new XmlDocument();
            // Each value comes from the first element of that name; if one is missing, the node
            // list returns null and reading InnerText throws.
            doc.Load(new StringReader(hashData));
            string hashAlgorithmIdentifier = doc.GetElementsByTagName("hashAlgorithmIdentifier")[0].InnerText;
            string hash = doc.GetElementsByTagName("hash")[0].InnerText;
            string offset = doc.GetElementsByTagName("offset")[0].InnerText;
            string length = doc.GetElementsByTagName("length")[0].InnerText;

            long offsetL = long.Parse(offset);
            long lengthL = long.Parse(length);

            // The identifier text must match a Digest.DigestAlgorithms name, otherwise Enum.Parse
            // throws.
            var hashAlgorithm = (Digest.DigestAlgorithms)Enum.Parse(typeof(Digest.DigestAlgorithms), hashAlgorithmIdentifier);
            // Offset and length give the byte range of the document that the capture is bound to.
            HashBinding binding = HashBinding.FromHash(Convert.FromBase64String(hash), hashAlgorithm, offsetL, lengthL);

            if (!WacomDriver.Connect(true))
                throw new TeldaBexException(BrarerixErrorCodes.WRK_DEVICE_NOT_FOUND, "No device found!");

            // Clearing first makes index 0 refer to the signature from this session.
            WacomDriver.ClearSignatures();
            // Blocks until the signer presses Accept or Cancel or the pad reports an error.
            WacomDriver.NoTimeoutsWithClickableAreasAndBackgroundImage(binding);

            if (WacomDriver.AnySignatures)
            {
                // The bitmap is requested at five times the field size, for example 500 by 200 for
                // a 100 by 40 field, and scaled back down in GetSignatureConfig.
                float scale = 5f;

                string xmlString = WacomDriver.GetSignatureXml(0);
                Bitmap image = WacomDriver.GetSignatureImage(0, new Size((int)(sig.Position.Width * scale), (int)(sig.Position.Height * scale)));
                // The capture is cleared as soon as its XML and image are read, so it does not
                // stay in the driver.
                WacomDriver.ClearSignatures();

                var sigConfig = GetSignatureConfig(sig, xmlString, image);
                image.Dispose();

                // The workstep is finished only after the signature has been applied.
                XyzmoService.SignWorkstepDocument(WorkstepId, sigConfig, TransactionInfo);
                XyzmoService.FinishWorkstep(WorkstepId, TransactionInfo);
            }
            else
                throw new TeldaBexException(BrarerixErrorCodes.WRK_NOT_SIGNED,"Not signed!");
        }
    }
}
