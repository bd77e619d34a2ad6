using System;
using Google.Play.Gateway.Adapter.Battlestar.V1.Proto;
using Google.Play.Games.Logging;
using Grpc.Core;

namespace Google.Play.Games.Service.GatewayClient.Api
{
    /// <summary>
    /// Container class for information about requested WPKs. Exactly one of <see cref="PmiInfo"/>,
    /// <see cref="DmiInfo"/>, and <see cref="WpkErrorInfo"/> will be non-null. All of the types
    /// are value types, so it is safe to compare to <c>null</c> without checking for
    /// <see cref="Nullable{T}.HasValue"/>.
    /// </summary>
    public readonly struct WpkDeliveryInfo
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        // Some value types below are readonly record structs because they are bound to C# 8, where
        // we can't have `init` members except in a record.

        /// <summary>
        /// Full version of the WPK.
        /// </summary>
        /// <param name="DownloadUrl">URL from which to download the WPK.</param>
        /// <param name="Size">Size of the download, in bytes.</param>
        /// <param name="UncompressedSize">Uncompressed size of the WPK, in bytes.</param>
        public readonly record struct FullWpkDownloadInfo(
            Uri DownloadUrl,
            long Size,
            long UncompressedSize);

        /// <summary>
        /// Patch to deliver an updated WPK. This is not used as of 07/2025, but is kept for
        /// future-proofing.
        /// </summary>
        public readonly record struct PatchWpkDownloadInfo(
            Uri DownloadUrl,
            long Size,
            long UncompressedSize,
            WindowsWpkPatchIdentifier PatchIdentifier);

        /// <summary>
        /// Information about the Internal App Sharing WPK that was located. PMI is a type
        /// of WPK distribution in which the WPK is provided as a public URL rather
        /// than delivered to a system.
        /// </summary>
        public readonly record struct PmiWpkDeliveryInfo(
            string VersionName,
            long VersionCode, string RepresentativeHash,
            byte[] ManifestSignature,
            FullWpkDownloadInfo FullDownloadInfo,
            PatchWpkDownloadInfo? PatchDownloadInfo)
        {
            /// <summary>
            /// The patch line ends with a newline and "Patch Data: None" does not, so the two forms
            /// end differently. A null URI in the full or patch info would throw here.
            /// </summary>
            public override string ToString() =>
                "WpkVersion: " + VersionName + Environment.NewLine
                + $"WpkVersionCode: {VersionCode}{Environment.NewLine}"
                + "Hash: " + RepresentativeHash + Environment.NewLine
                + "Signature: " + Convert.ToBase64String(ManifestSignature) + Environment.NewLine
                + "Full Download URL: " + FullDownloadInfo.DownloadUrl.AbsoluteUri
                + " Full Wpk Size: " + FullDownloadInfo.Size + Environment.NewLine
                + "Full Wpk Uncompressed Size: " + FullDownloadInfo.UncompressedSize + Environment.NewLine
                + (PatchDownloadInfo.HasValue
                    ? "Patch Download URL: " + PatchDownloadInfo.Value.DownloadUrl.AbsoluteUri
                    + " " + $"Compressed: {PatchDownloadInfo.Value.Size} "
                    + "Uncompressed: " + PatchDownloadInfo.Value.UncompressedSize + Environment.NewLine
                    : "Patch Data: None");
        }

        /// <summary>
        /// Information about the Developer-Managed Installs WPK that was located. DMI is a type of
        /// WPK distribution in which the WPK is delivered to a system, and is cached in a local
        /// file directory. DMI installations are detected via registry values with a fixed format.
        /// </summary>
        public readonly record struct DmiWpkDeliveryInfo(
            Uri DownloadUrl,
            long Size,
            string VersionName)
        {
            /// <summary>
            /// Throws NullReferenceException if DownloadUrl is null, which a default instance can
            /// have.
            /// </summary>
            public override string ToString() =>
                $"DMI DownloadUrl: {DownloadUrl.AbsoluteUri} Size: {Size} Version: {VersionName}";
        }

        /// <summary>
        /// Information about an error that occurred while requesting the WPK. This may include
        /// an error from the gateway API, or an error message from the WPK fulfillment federator
        /// API.
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public readonly struct WpkDeliveryErrorInfo
        {
            public StatusCode? RpcErrorCode { get; }
            public WpkDeliveryFailure WpkDeliveryFailure { get; }

            public WpkDeliveryErrorInfo(
                StatusCode? rpcErrorCode = null, WpkDeliveryFailure wpkDeliveryFailure = null)
            {
                // The check is true when both arguments are set or both are absent, so only a
                // value with exactly one of the two gets built and GetGatewayErrorDetails can rely
                // on that.
                if (rpcErrorCode.HasValue == (wpkDeliveryFailure != null))
                {
                    throw new ArgumentException(
                        $"Exactly one of {nameof(RpcErrorCode)} or {nameof(WpkDeliveryFailure)}" +
                        $" must be set.");
                }

                RpcErrorCode = rpcErrorCode;
                WpkDeliveryFailure = wpkDeliveryFailure;
            }

            /// <summary>
            /// The RPC code is printed as its integer value, for example 14 rather than the enum
            /// name.
            /// </summary>
            public override string ToString() =>
                RpcErrorCode.HasValue
                    ? $"RpcErrorCode: {(int)RpcErrorCode.Value}"
                    : $"WpkDeliveryFailure: {WpkDeliveryFailure}";

            /// <summary>
            /// Gets relevant error details for inclusion in game session logs.
            /// </summary>
            public Metrics.GatewayRpcErrorDetails GetGatewayErrorDetails()
            {
                // The discard arm is reachable through default(WpkDeliveryErrorInfo), which skips
                // the constructor and leaves both members null.
                return this switch
                {
                    { RpcErrorCode: not null } => new()
                    {
                        RpcErrorCode = (int)RpcErrorCode.Value,
                    },
                    { WpkDeliveryFailure: not null } => new()
                    {
                        WpkDeliveryFailureReason = (int)WpkDeliveryFailure.FailureReason,
                    },
                    _ => throw new InvalidOperationException(
                        "Invalid WpkDeliveryErrorInfo state.")
                };
            }
        }

        /// <summary>
        /// If non-null, URL to request (and sha256 sums to verify) WPK bundles supplied by PMI
        /// </summary>
        public PmiWpkDeliveryInfo? PmiInfo { get; private init; }

        /// <summary>
        /// If non-null, where to place files downloaded via DMI.
        /// </summary>
        public DmiWpkDeliveryInfo? DmiInfo { get; private init; }

        /// <summary>
        /// If non-null, error info regarding WPK request failures.
        /// </summary>
        public WpkDeliveryErrorInfo? WpkErrorInfo { get; private init; }

        /// <summary>
        /// Creates an instance from PMI metadata returned by the gateway. Will return null if the
        /// metadata is missing or doesn't contain all the required fields.
        /// </summary>
        /// <param name="pmiArtifact">PMI metadata returned by gateway.</param>
        public static WpkDeliveryInfo? CreatePmi(PmiWpkDownloadableArtifact pmiArtifact)
        {
            // Every field the PMI record needs is checked up front, so the constructors below get
            // no missing values. The null-conditional checks also turn a missing WpkVersion or
            // SignatureDetails into a rejection rather than a NullReferenceException.
            if (string.IsNullOrEmpty(pmiArtifact.DownloadUrl)
                || !pmiArtifact.HasSize
                || !pmiArtifact.HasUncompressedWpkSize
                || pmiArtifact.WpkVersion?.HasVersionName != true
                || pmiArtifact.WpkVersion?.HasVersionCode != true
                || !pmiArtifact.HasRepresentativeHash
                || !(pmiArtifact.SignatureDetails?.ManifestSignature?.Length > 0))
            {
                _log.Error($"invalid pmi wpk info: {pmiArtifact}");
                return null;
            }

            // new Uri still throws UriFormatException for a non-empty string that is not an
            // absolute URI, because only emptiness is checked above.
            var fullDownloadInfo = new FullWpkDownloadInfo(
                new Uri(pmiArtifact.DownloadUrl),
                pmiArtifact.Size,
                pmiArtifact.UncompressedWpkSize);

            PatchWpkDownloadInfo? patchDownloadInfo = null;
            // Patch data is optional. If it is incomplete, the full WPK is still returned and the
            // patch is only logged, not treated as a failure.
            var patchData = pmiArtifact.PmiWpkPatchData?.PatchData;
            if (!string.IsNullOrEmpty(patchData?.DownloadUrl)
                && patchData.HasCompressedSize && patchData.HasUncompressedSize)
            {
                patchDownloadInfo = new PatchWpkDownloadInfo(
                    new Uri(patchData.DownloadUrl),
                    patchData.CompressedSize,
                    patchData.UncompressedSize,
                    pmiArtifact.PmiWpkPatchData.PatchIdentifier);
            }
            else if (pmiArtifact.PmiWpkPatchData is { })
            {
                _log.Error($"invalid pmi patch data: {patchData}");
            }

            // WpkVersion and SignatureDetails are known non-null here because of the check at the
            // top. ToByteArray gives the record its own byte array.
            var pmiInfo = new PmiWpkDeliveryInfo(
                pmiArtifact.WpkVersion.VersionName,
                pmiArtifact.WpkVersion.VersionCode,
                pmiArtifact.RepresentativeHash,
                pmiArtifact.SignatureDetails.ManifestSignature.ToByteArray(),
                fullDownloadInfo,
                patchDownloadInfo);

            return new WpkDeliveryInfo { PmiInfo = pmiInfo };
        }

        /// <summary>
        /// Creates a WpkDeliveryInfo instance for AppSharingReview. Won't populate PMI patch data
        /// and WPK version code, which are not available on internal review builds.
        /// </summary>
        public static WpkDeliveryInfo? CreatePmiForAseReview(
            string wpkUrl,
            string versionName,    // e.g., "2.100"
            byte[] signature,
            long? wpkSizeBytes = null,
            int? versionCode = null)
        {
            // Skip validation here since this is only used for AppSharingReview which does local
            // validation with the full response from gateway is available.
            if (string.IsNullOrEmpty(versionName) ||
                string.IsNullOrEmpty(wpkUrl) ||
                signature == null)
                return null;

            // Unlike CreatePmi, a malformed URL here is caught and turned into a null result.
            try
            {
                // Zero stands in for sizes the caller did not supply, and the uncompressed size is
                // always 0, so consumers cannot tell 0 from "unknown".
                var fullDownloadInfo = new FullWpkDownloadInfo(
                    new Uri(wpkUrl),
                    wpkSizeBytes ?? 0,
                    0);

                // The representative hash is always empty and a missing version code becomes 0.
                // The patch is never set on this path.
                var pmiInfo = new PmiWpkDeliveryInfo(
                    versionName,
                    versionCode ?? 0,
                    string.Empty, // RepresentativeHash
                    signature,
                    fullDownloadInfo,
                    null);

                return new WpkDeliveryInfo { PmiInfo = pmiInfo };
            }
            catch (UriFormatException ex)
            {
                _log.Warn($"Invalid URL received {ex}");
                return null;
            }
        }

        /// <summary>
        /// Creates an instance from DMI metadata received from the  gateway. Will return null
        /// if the metadata is missing required fields.
        /// </summary>
        /// <param name="dmiArtifact">WPK metadata returned by the gateway.</param>
        public static WpkDeliveryInfo? CreateDmi(DmiWpkDownloadableArtifact dmiArtifact)
        {
            // As in CreatePmi, an empty URL is rejected here, but a malformed non-empty one still
            // makes new Uri throw.
            if (string.IsNullOrEmpty(dmiArtifact.WpkDownloadUrl)
                || !dmiArtifact.HasWpkSize
                || !dmiArtifact.HasVersionName)
            {
                _log.Error($"invalid dmi wpk info: {dmiArtifact}");
                return null;
            }

            var dmiInfo = new DmiWpkDeliveryInfo(
                new Uri(dmiArtifact.WpkDownloadUrl),
                dmiArtifact.WpkSize,
                dmiArtifact.VersionName);

            return new WpkDeliveryInfo { DmiInfo = dmiInfo };
        }

        /// <summary>
        /// Always returns a value, because an RPC status code cannot be absent.
        /// </summary>
        public static WpkDeliveryInfo CreateForRpcError(StatusCode rpcErrorCode) =>
            new WpkDeliveryInfo
            {
                WpkErrorInfo = new WpkDeliveryErrorInfo(rpcErrorCode: rpcErrorCode),
            };

        /// <summary>
        /// Returns null for a null failure instead of letting the WpkDeliveryErrorInfo constructor
        /// throw ArgumentException.
        /// </summary>
        public static WpkDeliveryInfo? CreateForWpkServerError(
            WpkDeliveryFailure wpkDeliveryFailure) =>
            wpkDeliveryFailure is not { }
                ? null
                : new WpkDeliveryInfo
                {
                    WpkErrorInfo =
                        new WpkDeliveryErrorInfo(wpkDeliveryFailure: wpkDeliveryFailure),
                };

        /// <summary>
        /// Convenience method to create an instance from a PmiInfo struct for testing.
        /// </summary>
        public static WpkDeliveryInfo CreateForTesting(PmiWpkDeliveryInfo pmiInfo)
            => new() { PmiInfo = pmiInfo };

        /// <summary>
        /// Convenience method to create an instance from a DmiInfo struct for testing.
        /// </summary>
        public static WpkDeliveryInfo CreateForTesting(DmiWpkDeliveryInfo dmiInfo)
            => new() { DmiInfo = dmiInfo };

        /// <summary>
        /// Checked in the order PMI, DMI, error. The factories set only one of the three, so the
        /// order matters only for default(WpkDeliveryInfo), which prints an empty string.
        /// </summary>
        public override string ToString() =>
            (PmiInfo ?? (object)DmiInfo ?? WpkErrorInfo)?.ToString() ?? string.Empty;
    }
}
