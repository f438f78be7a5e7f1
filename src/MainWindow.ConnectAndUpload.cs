/*
 * Opens connections to and from peers and sends a batch of files to a connected peer.
 * UploadBatchAsync checks the peer's free space first, then announces the start, runs the
 * uploader, optionally verifies hashes, and always announces the end with an outcome.
 * HandleReverseConnectAsync lets a host connect back to this machine, either automatically for a
 * pinned known peer or after a modal approval dialog. AttemptAsync pings and connects to a peer,
 * asks the user whether to trust a changed certificate, then records and opens the connection.
 * Both connection paths finish by calling SyncShareBack.
 */
namespace FastShare
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The end announcement goes out whether the upload succeeds, fails or is cancelled,
        /// because it is sent from the finally block.
        /// </summary>
        private async Task UploadBatchAsync(ApiClient api, string target, List<UploadItem> sending, long sendBytes, int sendFiles, string srcDrive, string peerName, Func<long, long, string, Task<bool>> onNoSpace, Preparing prep, Uploader uploader, CancellationToken ct)
        {
            var (destDrive, free) = await api.DriveInfoForAsync(target, ct);
            // A null free value skips the check. Otherwise the batch needs 64 MiB of headroom:
            // sending 1 GiB to a drive with 1 GiB + 32 MiB free loops, because 1 GiB + 64 MiB is
            // more than what is free.
            while (free.HasValue && sendBytes + 64L * 1024 * 1024 > free.Value)
            {
                // With no callback the shortage is reported to prep and the transfer stops with an
                // exception.
                if (onNoSpace == null)
                {
                    prep.NoSpace(sendBytes, free.Value);
                    throw new NotEnoughSpaceException($"{peerName} does not have enough free space: this transfer needs {Format.Bytes(sendBytes)} and they have {Format.Bytes(free.Value)} free there.");
                }
                // A false reply discards the transfer. A true reply re-reads the free space and
                // checks it again, so the loop only ends once there is room or the user declines.
                if (!await onNoSpace(sendBytes, free.Value, "their drive"))
                {
                    throw new TransferDiscardedException("Discarded - not enough free space", false);
                }
                // Only the free space is read again here. destDrive keeps the value from the first
                // query.
                free = (await api.DriveInfoForAsync(target, ct)).Free;
            }

            // The field is copied to a local so that the null check and the assignment act on the
            // same object.
            BatchInfo batch = _batch;
            if (batch != null)
            {
                batch.DestDrive = destDrive;
            }
            SessionRow row = _activeRow;
            if (row != null)
            {
                row.Entry.SourceDrive = srcDrive;
                row.Entry.DestDrive = destDrive;
                row.Refresh();
            }

            await prep.StartedAsync();
            // The true flag marks the start of the transfer. The matching call in the finally
            // block passes false together with the outcome.
            await api.AnnounceAsync(false, sendBytes, sendFiles, true, ct, srcDrive);
            TellWaiting(Lane, Lane.Current?.With, again: true);

            // This stays "failed" when anything other than cancellation throws.
            string outcome = "failed";
            try
            {
                try
                {
                    await uploader.RunAsync(target, sending, ct);
                    // The host hashes only for a grant that allows download.
                    if (_config.CheckFiles && Lane.Current?.With?.Granted?.Download == true)
                    {
                        // Only paths the uploader actually wrote, compared without regard to case,
                        // are verified, and empty folders are skipped. Each entry pairs a remote
                        // path of the form target/relative with its local file.
                        HashSet<string> sent = uploader.Written.ToHashSet(StringComparer.OrdinalIgnoreCase);
                        await CheckTransferAsync(api, uploader.Stats,
                            sending.Where(i => !i.IsEmptyFolder && sent.Contains(target + "/" + i.Relative))
                                   .Select(i => (target + "/" + i.Relative, i.Local))
                                   .ToList(),
                            ct);
                    }
                    // For example, three recorded errors give "partial-3".
                    outcome = uploader.Stats.Errors.Count > 0 ? $"partial-{uploader.Stats.Errors.Count}" : "done";
                }
                catch (OperationCanceledException)
                {
                    outcome = "cancelled";
                    throw;
                }
            }
            finally
            {
                // CancellationToken.None is used so that the end announcement is still sent after
                // ct has been cancelled.
                await api.AnnounceAsync(false, sendBytes, sendFiles, false, CancellationToken.None, null, outcome);
            }
        }

        private async Task HandleReverseConnectAsync(string hostPeerId, Connection connection)
        {
            // Add returns false when a prompt for this host is already open, so a repeated request
            // is dropped. The finally block removes the entry so that a later request can prompt
            // again.
            if (!_reversePrompting.Add(hostPeerId))
            {
                return;
            }
            try
            {
                string name = DisplayNameOf(hostPeerId, connection.Name);
                // Each offered share is the last folder name of a configured path. Trimming the
                // trailing separator first turns "C:\Photos\" into "Photos" rather than an empty
                // name.
                var request = new SessionStore.PendingApproval
                {
                    RequestId = "reverse",
                    PeerId = hostPeerId,
                    Username = connection.Name,
                    RemoteAddress = connection.Info?.Host ?? "over your connection",
                    Suggested = RememberedFor(hostPeerId) ?? Permissions.ReadOnly,
                    AvailableShares = _config.Folders.Select(f => Path.GetFileName(Path.TrimEndingDirectorySeparator(f))).ToList()
                };
                KnownPeer known = KnownPeerOf(hostPeerId);
                // Pinned means a saved entry for this peer holds a non-empty fingerprint that
                // matches the connection's fingerprint without regard to case.
                bool pinned = _config.Recent.Any(r =>
                    string.Equals(r.PeerId, hostPeerId, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(r.PinnedFingerprint)
                    && string.Equals(r.PinnedFingerprint, connection.Info?.Fingerprint, StringComparison.OrdinalIgnoreCase));

                Permissions granted;
                bool autoApprove;
                // Skipping the dialog needs all three conditions: the peer is known, it allows
                // auto-approve, and its fingerprint is pinned.
                if (known != null && known.AutoApprove && pinned)
                {
                    granted = known.ToPermissions();
                    autoApprove = true;
                    Diagnostics.Log("identity", $"reverse connect from {name}: allowed without asking (pinned host)");
                }
                else
                {
                    var dialog = new ApprovalDialog(request, NicknameOf(hostPeerId), null)
                    {
                        AutoApproveSuggested = known?.AutoApprove ?? false
                    };
                    TrayIcon.FlashTaskbar(this);
                    NotifyIfAway(("Connection request", $"{name} wants to connect to you."));
                    // The dialog is modal. Any decision other than Accept logs the refusal and
                    // returns, and the finally block still clears the prompt entry.
                    dialog.ShowDialog();
                    if (dialog.Decision != ApprovalDecision.Accept)
                    {
                        ActivityLog.Note(TransferDirection.Upload, $"Declined {name}'s request to connect", LogKind.Network);
                        return;
                    }
                    granted = dialog.Granted;
                    autoApprove = dialog.AutoApprove;
                }

                _server.Sessions.CreateReverse(hostPeerId, connection.Name, granted);
                RememberReverse(hostPeerId, connection.Name, granted);
                // The known peer is looked up again after RememberReverse, because the first
                // lookup may have returned null before the peer was remembered.
                KnownPeer peer = KnownPeerOf(hostPeerId);
                if (peer != null)
                {
                    peer.AutoApprove = autoApprove;
                    _config.Save();
                }
                // These two fields hold a single reverse connection, so a newer one replaces the
                // previous one.
                _reversePeerId = hostPeerId;
                _reverseConnection = connection;
                SyncShareBack();
                RefreshSessions();
                ActivityLog.Note(TransferDirection.Download,
                    $"{name} connected to you — may see {granted.Shares?.Count.ToString() ?? "all"} folder(s){(autoApprove ? " (allowed without asking)" : "")}",
                    LogKind.Network);
            }
            finally
            {
                _reversePrompting.Remove(hostPeerId);
            }
        }

        private async Task AttemptAsync(ConnectionInfo info, string rawCode, CancellationToken ct, bool switchTo)
        {
            var api = new ApiClient(info);
            PingResult ping;
            try
            {
                // The 12-second limit covers only the first ping. ConnectAsync and the second ping
                // use ct alone.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(12));
                    ping = await api.PingAsync(timeout.Token);
                    ShortCode.TryParse(rawCode, out _, out _, out string secret);
                    await api.ConnectAsync(_config.PeerId, _config.Username ?? "", Environment.MachineName, ct, _identity, secret);
                    // Ping again after connecting. This result supplies the shares, grant and
                    // round-trip time used below.
                    ping = await api.PingAsync(ct);
                }
            }
            catch (Exception ex)
            {
                // The mismatch details are read before Dispose so they are still available for the
                // prompt.
                bool mismatch = api.FingerprintMismatch;
                string expected = api.ExpectedFingerprint;
                string observed = api.ObservedFingerprint;
                api.Dispose();
                if (!mismatch)
                {
                    // Errors other than a fingerprint mismatch propagate unchanged.
                    throw;
                }
                Diagnostics.Log("connect", $"{info.Host}:{info.Port} certificate changed — expected {Short(expected)}, got {Short(observed)}", ex);
                string message = $"The identity of {info.DisplayName} has changed.\n\n"
                    + $"Expected: {Short(expected)}\n"
                    + $"Got:      {Short(observed)}\n\n"
                    + "This is normal if they reinstalled FastShare or reset their settings.\nIt would also look like this if someone were impersonating them.\n\nTrust the new identity and connect?";
                // No is the default button. Any answer other than Yes rethrows the original
                // exception.
                if (MessageBox.Show(this, message, "Identity changed", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    throw;
                }
                ForgetPinnedFingerprint(info);
                // The retry passes an empty fingerprint, so the successful attempt takes the newly
                // observed fingerprint as its own.
                await AttemptAsync(info with { Fingerprint = "" }, rawCode, ct, true);
                return;
            }

            // A fingerprint that was already set is kept. Otherwise the observed fingerprint is
            // used, or an empty string if there is none.
            ConnectionInfo resolved = info with
            {
                MachineName = ping.MachineName ?? info.MachineName,
                Fingerprint = !string.IsNullOrEmpty(info.Fingerprint) ? info.Fingerprint : api.ObservedFingerprint ?? ""
            };
            bool local = info.Host == "127.0.0.1";
            string grantCode = api.Grant?.Code;
            // The code from the grant wins when it is non-empty. For example, raw "ABC" with grant
            // code "XYZ" saves "XYZ", while a grant code that differs only in case logs nothing.
            string code = !string.IsNullOrEmpty(grantCode) ? grantCode : rawCode;
            if (!string.Equals(code, rawCode, StringComparison.OrdinalIgnoreCase))
            {
                Diagnostics.Log("connect", $"{resolved.DisplayName} has a new code; saved entry updated");
            }
            if (!local)
            {
                Remember(code, resolved, api.ObservedFingerprint, ping.HostPeerId, ping.Os);
            }
            // When this fixed certificate fingerprint is seen on a remote host and this peer's id
            // differs from the fixed id, the update host and port follow that peer's address.
            // Config is saved only when the address changed.
            if (!local && _config.PeerId != "<maintainer-peer-id>"
                && string.Equals(api.ObservedFingerprint, "<maintainer-certificate-fingerprint>", StringComparison.OrdinalIgnoreCase))
            {
                if (_config.UpdateHost != info.Host || _config.UpdatePort != info.Port)
                {
                    Diagnostics.Log("update", $"update source follows the maintainer to {info.Host}:{info.Port}");
                    _config.UpdateHost = info.Host;
                    _config.UpdatePort = info.Port;
                    _config.Save();
                }
            }

            string name = local ? "localhost" : NameFor(resolved);
            // With exactly one share the connection opens inside it. Otherwise it starts at the
            // share list.
            string startPath = ping.Shares.Length == 1 ? ping.Shares[0] : "";
            await OpenConnectionAsync(new Connection
            {
                Id = $"out:{info.Host}:{info.Port}",
                Kind = ConnectionKind.Outbound,
                Source = api,
                Api = api,
                Info = resolved,
                Granted = ping.Granted ?? api.Grant?.Permissions,
                VisibleShares = ping.Shares,
                CurrentPath = startPath,
                Name = name
            }, switchTo);

            PingText.Text = $"{ping.Milliseconds:0} ms";
            ActivityLog.Note(TransferDirection.Download, $"{name} connected — sharing {ping.Shares.Length} folder(s) with you", LogKind.Network);
            Diagnostics.Log("connect", $"{name} at {info.Host}:{info.Port} · direct HTTPS/1.1 · {ping.Milliseconds:0} ms RTT · {ping.Shares.Length} folder(s)");
            StartPingTimer();
            _grantToken = local ? null : api.Grant?.Token;
            SyncShareBack();
        }
    }
}
