/*
 * Signs the signature fields of a workstep with a local X509 certificate chosen by thumbprint.
 * Sign authenticates and finishes partial steps through the base class, then checks that the open
 * sign tasks form one batch and that each allows a Digital_X509 signature. For each open field it
 * renders a PNG appearance listing signatory, issuer, validity and signing time. It then gets the
 * document hash from the service, signs the hash locally, finalizes it, and finally finishes the
 * workstep. CheckCertificate sends the certificate to a REST endpoint for checking.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using TeldaBex.Localization;

namespace TeldaBex.SignatureHandlers.DigitalSignature
{
    class DigitalSignatureHandler : BaseSignatureHandler
    {
        /// <summary>
        /// Given in points; GenerateImage scales it to pixels by dpi / 72.
        /// </summary>
        const float signatureTextSize = 12;

        public DigitalSignatureHandler(string workstepId, string thumbprint, string url, string eSigUrl, string language) : base(workstepId, url, eSigUrl)
        {
            this.Thumbprint = thumbprint;
            this.Language = language;
        }

        public string Thumbprint { get; }        
        public string Language { get; }

        X509Certificate2 cert;        

        /// <summary>
        /// Loaded on first access and then cached; if the lookup returns null, it is repeated on
        /// the next access.
        /// </summary>
        X509Certificate2 Cert
        {
            get
            {
                if (cert == null)
                {
                    cert = DriverUtil.GetCertificate(Thumbprint);
                }
                return cert;

            }
        }

        /// <summary>
        /// width, height and fontSize are in points. Example: dpi 300, width 200, height 50 and
        /// fontSize 12 give k ≈ 4.167, a box of 833 × 208 px and a 50 px font.
        /// </summary>
        public static Bitmap GenerateImage(Bitmap signature, List<KeyValue> lines, float fontSize, float width, float height, float dpi = 150F, bool scaleToFit = true)
        {
            var k = dpi / 72;
            int widthInPx = (int)(k * width);
            int heightInPx = (int)(k * height);

            var fs = k * fontSize;

            using (var boldFont = new Font("Arial", fs, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                using (var font = new Font("Arial", fs, GraphicsUnit.Pixel))
                {
                    int maxMeasuredWidth = 0;
                    // Reserves the bold font's line height per line, whereas the drawing loop
                    // advances by the regular font's height.
                    int heightContent = boldFont.Height * lines.Count;
                    // A Graphics for the desktop window is used only to measure text before the
                    // bitmap exists.
                    using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                    {
                        graphics.PageUnit = GraphicsUnit.Pixel;
                        foreach (var line in lines)
                        {
                            // A line is the bold key plus the regular " value". Each part is
                            // measured unwrapped, as it is drawn on one line.
                            var lineWidth = (int)(graphics.MeasureString(line.Key, boldFont, PointF.Empty, StringFormat.GenericTypographic).Width + graphics.MeasureString(" " + line.Value, font, PointF.Empty, StringFormat.GenericTypographic).Width);
                            maxMeasuredWidth = Math.Max(maxMeasuredWidth, lineWidth);
                        }
                    }

                    int signatureWidth = 0;
                    int signatureHeight = 0;
                    if (signature != null)
                    {
                        // Fits the signature into the box while keeping its aspect ratio, and also
                        // enlarges smaller ones. Example: 1000 × 200 into 833 × 208 gives scale
                        // max(1.2, 0.96) = 1.2 and a 833 × 167 image.
                        var scale = Math.Max((float)signature.Width / widthInPx, (float)signature.Height / heightInPx);
                        signatureWidth = (int)Math.Round(signature.Width / scale);
                        signatureHeight = (int)Math.Round(signature.Height / scale);
                    }
                    var textSizeHeight = signatureHeight + heightContent;

                    // The canvas width is the widest text line and its height is the signature
                    // plus the text block, on a fully transparent background.
                    var signatureImage = DriverUtil.NewBitmap(maxMeasuredWidth, textSizeHeight, Color.FromArgb(0, Color.White));

                    signatureImage.SetResolution(dpi, dpi);

                    using (Graphics graphics = Graphics.FromImage(signatureImage))
                    {
                        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                        if (signature != null)
                        {
                            graphics.DrawImage(signature, 0, 0, signatureWidth, signatureHeight);
                        }

                        // Text lines start directly below the signature, or at the top when there
                        // is none.
                        float pos = signatureHeight;
                        foreach (var line in lines)
                        {
                            Point point = new Point(0, (int)pos);
                            DrawString(graphics, Brushes.Black, ref point, StringFormat.GenericTypographic, line.Key, boldFont);
                            DrawString(graphics, Brushes.Black, ref point, StringFormat.GenericTypographic, " " + line.Value, font);

                            pos += font.Height;
                        }
                    }

                    // Produces exactly the requested pixel size. The content is only shrunk, never
                    // enlarged, since the scale is clamped to at least 1, and it is anchored at
                    // the bottom-left. Example: 1000 × 300 into 833 × 208 gives scale 1.44 and 694
                    // × 208 at y = 0, while 400 × 100 stays unscaled at y = 108.
                    if (scaleToFit)
                    {
                        var output = DriverUtil.NewBitmap(widthInPx, heightInPx, Color.FromArgb(0, Color.White));
                        using (var graphics = Graphics.FromImage(output))
                        {

                            var scale = Math.Max((float)signatureImage.Width / widthInPx, (float)signatureImage.Height / heightInPx);
                            scale = Math.Max(scale, 1);
                            int newW = (int)Math.Round(signatureImage.Width / scale);
                            int newH = (int)Math.Round(signatureImage.Height / scale);

                            graphics.DrawImage(signatureImage, 0, Math.Max(heightInPx - newH, 0), newW, newH);                            
                        }
                        output.SetResolution(dpi, dpi);
                        // The intermediate image is disposed only here; otherwise it is returned
                        // and the caller owns it.
                        signatureImage.Dispose();

                        return output;
                    }

                    return signatureImage;
                }
            }
        }

        /// <summary>
        /// Advances point.X by the measured text width so the next part continues on the same line,
        /// which is how the value follows the bold key.
        /// </summary>
        private static void DrawString(Graphics g, Brush brush, ref Point point, StringFormat format, string text, Font font)
        {
            g.DrawString(text, font, brush, point, format);
            int textWidth = (int)g.MeasureString(text, font, PointF.Empty, format).Width;
            point.X = point.X + textWidth;
        }

        /// <summary>
        /// The labels use the handler's language, with the fallbacks Translations.Get applies; the
        /// signing time is the local current time. Rendered at 300 dpi with no handwritten image.
        /// </summary>
        private Bitmap GenerateSignatureImage(float width, float height, bool scaleToFit = true)
        {
            var issuerName = DriverUtil.GetIssuerName(Cert);
            var subjectName = DriverUtil.GetSubjectName(Cert);

            var lines = new List<KeyValue>()
            {
                new KeyValue(Translations.Get("signatory", Language), subjectName),
                new KeyValue(Translations.Get("issuer", Language), issuerName),
                new KeyValue(Translations.Get("validity", Language), $"{Cert.NotBefore:dd.MM.yyyy}-{Cert.NotAfter:dd.MM.yyyy}"),
                new KeyValue(Translations.Get("signedOn", Language), DateTime.Now.ToString("HH:mm:ss dd.MM.yyyy")),
            };

            return GenerateImage(null, lines, signatureTextSize, width, height, 300, scaleToFit);
        }

        /// <summary>
        /// Returns the PNG as base64 together with its pixel size and horizontal resolution, which
        /// GetSignaturePreparation needs to convert back to points.
        /// </summary>
        private SignatureImage GenerateSignatureImageBase64(float width, float height, bool scaleToFit = true)
        {
            using (var stream = new MemoryStream())
            {

                using (var signatureImage = GenerateSignatureImage(width, height, scaleToFit))
                {
                    signatureImage.Save(stream, System.Drawing.Imaging.ImageFormat.Png);

                    var base64 = Convert.ToBase64String(stream.ToArray());

                    return new SignatureImage(base64, signatureImage.Width, signatureImage.Height, signatureImage.HorizontalResolution);
                }
            }

        }

        private xyzmo.WorkstepController.Types.SignaturePreparation GetSignaturePreparation(xyzmo.WorkstepController.Types.Sig signature)
        {
            var img = GenerateSignatureImageBase64(signature.Position.Width, signature.Position.Height);
            var position = new PointF(signature.Position.X, signature.Position.Y);
            // Converts pixels back to points as px / dpi × 72. Example: 833 px at 300 dpi gives
            // about 199.9 points.
            var signatureSize = new SizeF(img.Width / img.Resolution * 72, img.Height / img.Resolution * 72);

            // PageNumber must have a value, and it is made zero-based. The hash algorithm is
            // SHA256, and the position is measured from the upper-left corner.
            var signaturePreparation = new xyzmo.WorkstepController.Types.SignaturePreparation
            {
                SigningCert = Convert.ToBase64String(Cert.Export(X509ContentType.Cert)),
                SignatureHashAlgorithm = xyzmo.WorkstepController.Types.Enums.HashAlgorithms.SHA256,
                EncryptedSignatureDataContainer = String.Empty,
                SignatureImage = img.Data,
                PositionPage = signature.PageNumber.Value - 1,
                Position = new RectangleF(position, signatureSize),
                PositionReferenceCorner = xyzmo.WorkstepController.Types.Enums.ReferenceCorners.UpperLeft,
                SigFieldId = signature.Id,
                LocalTimeInUtc = DateTime.UtcNow,
                DocRefNumber = signature.DocRefNumber
            };

            // Takes the id of the first allowed Digital_X509 entry; if there is none, no sigTypeId
            // entry is added.
            var sigTypeId = signature.AllowedSigs.Where(x => x.SigType == xyzmo.WorkstepController.Types.Sig.SigTypes.Digital_X509).Select(x => x.AllowedSigTypeId).FirstOrDefault();
            if (sigTypeId != null)
            {
                signaturePreparation.AdditionalInformation.Add(new KeyValuePair<string, string>("sigTypeId", sigTypeId));
            }


            return signaturePreparation;
        }

        /// <summary>
        /// A fixed 200 × 50 point box, which at 300 dpi gives a PNG of 833 × 208 px.
        /// </summary>
        public string GetSignatureImage()
        {
            var img = GenerateSignatureImageBase64(200, 50);
            return img.Data;
        }

        /// <summary>
        /// Posts the certificate's raw DER bytes as base64. A 400 reply throws ERROR_SWITCH_KO with
        /// the server's description; other failures throw ERROR_OTHER with the transport error or
        /// status text.
        /// </summary>
        public CertificateResult CheckCertificate()
        {
            var client = new RestClient(ESigUrl);
            var request = new RestRequest("signing/worksteps/{workstepId}/checkCertificate", Method.POST);
            request.AddUrlSegment("workstepId", WorkstepId);
            request.AddJsonBody(new CertificateBody { Base64Cert = Convert.ToBase64String(Cert.RawData) });

            IRestResponse response = client.Execute(request);

            if (response.IsSuccessful)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<CertificateResult>(response.Content);
            }
            else
            {
                if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    var result = Newtonsoft.Json.JsonConvert.DeserializeObject<ErrorDescription>(response.Content);
                    throw new TeldaBexException(DriverReturnStatus.ERROR_SWITCH_KO, result.Description);
                }
                else
                {
                    throw new TeldaBexException(DriverReturnStatus.ERROR_OTHER, "CheckCertificate: " + (response.ErrorMessage ?? response.StatusDescription));
                }
                
            }
        }

        /// <summary>
        /// Authenticate and FinishPartial run before WorkstepInformation is read for tasks.
        /// </summary>
        public override void Sign()
        {
            Authenticate();
            FinishPartial();

            // Null batch ids become "_null_" so all unbatched tasks count as one entry in the set.
            var tasks = WorkstepInformation.WorkstepPolicy.WorkstepTasks.Tasks.Where(x => x.Type == xyzmo.WorkstepController.Types.Task.TaskTypes.Sign).Select(x => (batchId: x.BatchId ?? "_null_", id: x.Id, completed: x.Completed)).ToList();
            var batchIds = new HashSet<string>(tasks.Select(x => x.batchId));
            // Example: tasks in batch "A" and tasks without a batch give {"A", "_null_"} and are
            // rejected.
            if(batchIds.Count > 1)
            {
                throw new TeldaBexException(DriverReturnStatus.ERROR_MULTIPLE_BATCHES, "Multiple batchIds not supported!");
            }
            // Without a batch, only a single sign task is allowed. If there are no sign tasks, the
            // set is empty and First throws.
            if(batchIds.First() == "_null_" && tasks.Count > 1)
            {
                throw new TeldaBexException(DriverReturnStatus.ERROR_BATCH_REQUIRED, "Multiple signatures allowed only for batch signing!");
            }

            // Only uncompleted tasks are signed; Single throws unless the template holds exactly
            // one field with the task's id.
            var signatures = tasks.Where(x => !x.completed).Select(x => WorkstepInformation.SignatureTemplate.Sigs.Single(y => y.Id == x.id)).ToList();
            // With no open signatures this check passes, the loop does nothing, and only
            // FinishWorkstep runs.
            if(!signatures.All(x => x.AllowedSigs.Any(y => y.SigType == xyzmo.WorkstepController.Types.Sig.SigTypes.Digital_X509)))
            {
                throw new TeldaBexException(DriverReturnStatus.ERROR_SIGNATURE_TYPE, "Not all signature in batch allow local certificate signature!");
            }

            // An exception from the loop or FinishWorkstep whose message contains "cancelled by
            // the user" becomes ERROR_SIGN_NEVER_ENDED; other exceptions propagate unchanged.
            try
            {
                foreach (var signature in signatures)
                {
                    var preparation = GetSignaturePreparation(signature);

                    var hash = XyzmoService.PrepareSignature(WorkstepId, preparation, TransactionInfo);
                    // The hash comes from the service and is signed here with the certificate's
                    // key; only the signed hash is sent back.
                    var signedHash = DriverUtil.SignHash(hash, Cert);

                    XyzmoService.FinalizeSignature(WorkstepId, signedHash, TransactionInfo);
                }

                // Runs once, after every open field is finalized.
                XyzmoService.FinishWorkstep(WorkstepId, TransactionInfo);
            }
            catch (Exception e) when (e.Message != null && e.Message.Contains("cancelled by the user"))
            {
                throw new TeldaBexException(DriverReturnStatus.ERROR_SIGN_NEVER_ENDED, "Not signed!");
            }
        }
    }
    /// <summary>
    /// One line of the appearance image: GenerateImage draws Key in bold and Value in the regular
    /// font after a space.
    /// </summary>
    public class KeyValue
    {
        public string Key { get; set; }
        public string Value { get; set; }

        public KeyValue(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }
}
