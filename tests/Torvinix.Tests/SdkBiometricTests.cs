/*
 * Checks fingerprint and face capture for enrolment through SDKHelperClass on simulated readers.
 * FingerScan returns template bytes. The face calls return either faces in Item3 or warped faces
 * in Item4, depending on the reader type, and leave the other null. Failures come back as a false
 * first element, not as an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Torvinix.Tests
{
    // SDKHelperClass: fingerprint and face capture for enrolment on simulated devices.
    [Collection("Devices")]
    public class SdkBiometricTests
    {
        [Fact]
        public void ScansFingerprints()
        {
            using var site = new DeviceSite();
            uint dev = site.Connected(BS2DeviceTypeEnum.FINGER_READER);
            // Item4 is 0 here.
            var (ok, _, first, iso) = site.Sdk.FingerScan(dev);
            Assert.True(ok);
            Assert.Equal(0, iso);
            // The 768 bytes hold two 384-byte templates, each with nonzero content.
            Assert.Equal(768, first.Length);
            Assert.True(first.Take(384).Any(b => b != 0) && first.Skip(384).Any(b => b != 0)); // both templates
            Assert.NotEqual(first, site.Sdk.FingerScan(dev).Item3); // a new scan

            // A card reader fails at the first SDK step, and the message names
            // BS2_GetFingerprintConfig.
            var (failed, error, _, _) = site.Sdk.FingerScan(site.Connected(BS2DeviceTypeEnum.CARD_READER));
            Assert.False(failed);
            Assert.Contains("BS2_GetFingerprintConfig", error.Message);
        }

        [Fact]
        public async Task ScansAndExtractsFaces()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint face = site.Connected(BS2DeviceTypeEnum.FACE_READER), visual = site.Connected(BS2DeviceTypeEnum.VISUAL_FACE_READER);
            // The second element is true only for the visual face reader; an unknown device yields
            // (false, false) rather than throwing.
            Assert.Equal(Tuple.Create(true, false), await sdk.isFaceScanSupported(face));
            Assert.Equal(Tuple.Create(true, true), await sdk.isFaceScanSupported(visual));
            Assert.Equal(Tuple.Create(false, false), await sdk.isFaceScanSupported(4242));

            // The face reader fills only faces, and the visual reader fills only warped.
            var (ok, _, faces, warped) = sdk.FaceScanForEnrolment(face);
            Assert.True(ok && faces.Length == 1 && warped == null && faces[0].templateData.Any(b => b != 0));
            (ok, _, faces, warped) = sdk.FaceScanForEnrolment(visual);
            Assert.True(ok && faces == null && warped[0].templateEx[0].data.Any(b => b != 0));

            // face.png is read from the test's working directory.
            var picture = File.ReadAllBytes("face.png");
            (ok, _, faces, warped) = sdk.ExtractFaceTemplateForEnrolment(face, picture);
            Assert.True(ok && warped == null);
            // The source picture comes back unchanged as imageData.
            Assert.Equal(picture, faces[0].imageData);
            Assert.Equal(faces[0].templateData, sdk.ExtractFaceTemplateForEnrolment(face, picture).Item3[0].templateData); // same picture, same template
            Assert.Equal(picture, sdk.ExtractFaceTemplateForEnrolment(visual, picture).Item4[0].imageData);
            // Reversing the bytes changes the template, so extraction depends on the picture's
            // content.
            Assert.NotEqual(faces[0].templateData, sdk.ExtractFaceTemplateForEnrolment(face, picture.Reverse().ToArray()).Item3[0].templateData);

            // An empty picture fails.
            Assert.False(sdk.ExtractFaceTemplateForEnrolment(face, new byte[0]).Item1);
            Assert.False(sdk.FaceScanForEnrolment(site.Connected(BS2DeviceTypeEnum.CARD_READER)).Item1);
            Assert.False(sdk.ExtractFaceTemplateForEnrolment(4242, picture).Item1);
            Assert.False(sdk.ExtractFaceTemplateForEnrolment(site.Connected(BS2DeviceTypeEnum.CARD_READER), picture).Item1); // no face to extract
        }
    }
}
