/*
 * Checks the WpkDeliveryInfo factories directly on hand-built proto artifacts, with no gateway
 * involved. They cover which fields come over, which missing fields make a factory return null,
 * the one-cause rule of WpkDeliveryErrorInfo, and the text ToString produces. Pmi builds one
 * complete artifact, and the rejection tests clear or null a single field to reach one path each.
 */
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Service.GatewayClient.Api;
using Google.Protobuf;
using Grpc.Core;
using static Google.Play.Games.Service.GatewayClient.Api.WpkDeliveryInfo;

public class WpkDeliveryInfoTests {
  /// <summary>
  /// Expected text is built with Environment.NewLine so it matches ToString on both Windows and
  /// Unix line endings.
  /// </summary>
  private static readonly string NL = Environment.NewLine;

  /// <summary>
  /// Every field CreatePmi needs is set; withPatch false leaves PmiWpkPatchData unset, giving an
  /// artifact with no patch.
  /// </summary>
  private static PmiWpkDownloadableArtifact Pmi(bool withPatch = true) {
    var artifact = new PmiWpkDownloadableArtifact {
      DownloadUrl = "https://cdn.test/full.wpk", Size = 100, UncompressedWpkSize = 300,
      WpkVersion = new WpkVersion { VersionName = "2.1", VersionCode = 21 },
      RepresentativeHash = "abc",
      SignatureDetails = new SignatureDetails { ManifestSignature = ByteString.CopyFrom(1, 2) },
    };
    if (withPatch) {
      artifact.PmiWpkPatchData = new PmiWpkPatchData {
        PatchData = new PatchData {
          DownloadUrl = "https://cdn.test/patch", CompressedSize = 10, UncompressedSize = 30,
        },
        PatchIdentifier = new WindowsWpkPatchIdentifier { BaseVersionCode = 20 },
      };
    }
    return artifact;
  }

  [Fact]
  public void CreatePmiCarriesTheArtifactOver() {
    var pmi = CreatePmi(Pmi())!.Value.PmiInfo!.Value;
    // Version name, code and hash come over unchanged; URLs become Uri values and the signature a
    // byte array.
    Assert.Equal(("2.1", 21L, "abc"), (pmi.VersionName, pmi.VersionCode, pmi.RepresentativeHash));
    Assert.Equal(new byte[] { 1, 2 }, pmi.ManifestSignature);
    Assert.Equal(new FullWpkDownloadInfo(new Uri("https://cdn.test/full.wpk"), 100, 300),
      pmi.FullDownloadInfo);
    Assert.Equal(new PatchWpkDownloadInfo(new Uri("https://cdn.test/patch"), 10, 30,
      new WindowsWpkPatchIdentifier { BaseVersionCode = 20 }), pmi.PatchDownloadInfo);
  }

  [Fact]
  public void CreatePmiRejectsAMissingRequiredField() {
    var noSize = Pmi();
    // ClearSize removes the field's presence; either that or a null WpkVersion makes CreatePmi
    // return null.
    noSize.ClearSize();
    var noVersion = Pmi();
    noVersion.WpkVersion = null;
    Assert.Null(CreatePmi(noSize));
    Assert.Null(CreatePmi(noVersion));
  }

  [Fact]
  public void CreatePmiKeepsTheFullWpkWhenThePatchIsIncomplete() {
    var artifact = Pmi();
    // An incomplete patch only drops PatchDownloadInfo; the full download stays usable with its
    // size of 100.
    artifact.PmiWpkPatchData.PatchData.ClearCompressedSize();
    var pmi = CreatePmi(artifact)!.Value.PmiInfo!.Value;
    Assert.Null(pmi.PatchDownloadInfo);
    Assert.Equal(100, pmi.FullDownloadInfo.Size);
  }

  [Fact]
  public void CreatePmiForAseReviewFillsWhatIsNotGivenWithZero() {
    // Only URL, version name and signature are given, so version code and both sizes become 0 and
    // the hash is empty.
    var pmi = CreatePmiForAseReview("https://cdn.test/a.wpk", "2.100", [7])!.Value.PmiInfo!.Value;
    Assert.Equal((0L, 0L, 0L, ""), (pmi.VersionCode, pmi.FullDownloadInfo.Size,
      pmi.FullDownloadInfo.UncompressedSize, pmi.RepresentativeHash));
  }

  [Fact]
  public void CreatePmiForAseReviewRejectsBadInput() {
    // An empty version name, a null signature or a URL that is not absolute each give null.
    Assert.Null(CreatePmiForAseReview("https://cdn.test/a.wpk", "", [7]));
    Assert.Null(CreatePmiForAseReview("https://cdn.test/a.wpk", "2.100", null!));
    Assert.Null(CreatePmiForAseReview("not/absolute", "2.100", [7]));
  }

  [Fact]
  public void CreateDmiNeedsEveryField() {
    var artifact = new DmiWpkDownloadableArtifact {
      WpkDownloadUrl = "https://cdn.test/d.wpk", WpkSize = 5, VersionName = "3.0",
    };
    // With all three fields set, the result equals a hand-built DmiWpkDeliveryInfo; clearing only
    // WpkSize gives null.
    Assert.Equal(new DmiWpkDeliveryInfo(new Uri("https://cdn.test/d.wpk"), 5, "3.0"),
      CreateDmi(artifact)!.Value.DmiInfo);
    artifact.ClearWpkSize();
    Assert.Null(CreateDmi(artifact));
  }

  [Fact]
  public void ErrorInfoTakesExactlyOneCause() {
    var failure = new WpkDeliveryFailure {
      FailureReason = WpkDeliveryFailure.Types.Reason.WpkNotFound,
    };
    // Exactly one cause is allowed: neither or both throw ArgumentException. A default instance
    // has neither, so GetGatewayErrorDetails throws.
    Assert.Throws<ArgumentException>(() => new WpkDeliveryErrorInfo(rpcErrorCode: null));
    Assert.Throws<ArgumentException>(() => new WpkDeliveryErrorInfo(StatusCode.Unavailable, failure));
    // Details are numbers: Unavailable is gRPC code 14, and WpkNotFound is expected as 1.
    Assert.Equal(14, new WpkDeliveryErrorInfo(StatusCode.Unavailable)
      .GetGatewayErrorDetails().RpcErrorCode);
    Assert.Equal(1, new WpkDeliveryErrorInfo(wpkDeliveryFailure: failure)
      .GetGatewayErrorDetails().WpkDeliveryFailureReason);
    Assert.Throws<InvalidOperationException>(() => default(WpkDeliveryErrorInfo).GetGatewayErrorDetails());
  }

  [Fact]
  public void ToStringDescribesEachKind() {
    // The PMI text lists version, code, hash, the signature in Base64 and the full download. A
    // patch adds one more newline-ended line, while no patch appends "Patch Data: None" without a
    // newline.
    var full = "WpkVersion: 2.1" + NL + "WpkVersionCode: 21" + NL + "Hash: abc" + NL
      + "Signature: AQI=" + NL + "Full Download URL: https://cdn.test/full.wpk Full Wpk Size: 100"
      + NL + "Full Wpk Uncompressed Size: 300" + NL;
    Assert.Equal(full + "Patch Download URL: https://cdn.test/patch Compressed: 10 Uncompressed: 30"
      + NL, CreatePmi(Pmi()).ToString());
    Assert.Equal(full + "Patch Data: None", CreatePmi(Pmi(withPatch: false)).ToString());
    Assert.Equal("DMI DownloadUrl: https://cdn.test/d.wpk Size: 5 Version: 3.0",
      CreateForTesting(new DmiWpkDeliveryInfo(new Uri("https://cdn.test/d.wpk"), 5, "3.0")).ToString());
    // An RPC error prints only its code number, and a default instance prints an empty string.
    Assert.Equal("RpcErrorCode: 14", CreateForRpcError(StatusCode.Unavailable).ToString());
    Assert.Equal("", default(WpkDeliveryInfo).ToString());
  }
}
