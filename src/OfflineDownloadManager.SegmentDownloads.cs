/*
 * Downloads offline media for an entry: a static DASH manifest is fetched, rewritten to point at
 * local files and saved once all of them are on disk, a single HLS segment is streamed to a temp
 * file with range, type and fMP4 header checks plus a SHA-256, and a source probe may switch the
 * entry's transfer kind. In the DASH path, control runs from manifest parsing to resource
 * collection, then batched downloads with progress reporting, then the finishing move. Entry
 * fields are shared with other threads, so every write to them here happens under _sync. Progress
 * goes out through _notify as anonymous "offline.progress" objects.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace BRILAVO.Player.Windows;

internal sealed partial class OfflineDownloadManager : IDisposable
{
    /// <summary>
    /// Keeps one representation per adaptation set and turns each of its segments into a numbered
    /// local resource. It downloads them three at a time, then saves the rewritten manifest as the
    /// entry's finished file. Any invalid layout, HTTP failure or download failure ends it with an
    /// exception.
    /// </summary>
    private async Task DownloadStaticDashAsync(Entry e,Uri manifestUrl,CancellationToken token)
    {
        // Runs before any network request, so its cleanup happens even when the manifest fetch
        // fails.
        DeleteDashResources(e);
        var (response,finalUrl)=await SendSafeMediaWithFinalUriAsync(manifestUrl,0,token);
        using (response)
        {
            if(!response.IsSuccessStatusCode)throw new IOException($"provider_http_{(int)response.StatusCode}");
            // Relative segment references are later resolved against the returned final URI rather
            // than the requested one.
            manifestUrl=finalUrl;
            var manifestBytes=await response.Content.ReadAsByteArrayAsync(token);
            // The manifest must be between 1 byte and 4 MiB (4194304 bytes).
            if(manifestBytes.Length<=0||manifestBytes.Length>4194304)throw new IOException("invalid_dash_manifest");
            XDocument doc;
            // A leading byte-order mark is stripped before parsing, and any parse failure is
            // reported as invalid_dash_manifest.
            try{doc=XDocument.Parse(System.Text.Encoding.UTF8.GetString(manifestBytes).TrimStart('\uFEFF'),LoadOptions.PreserveWhitespace);}
            catch{throw new IOException("invalid_dash_manifest");}
            if(doc.Root is not {} root) throw new IOException("invalid_dash_manifest");
            var ns=root.Name.Namespace;
            // A root element other than MPD and a dynamic MPD both fail with the same live_dash
            // error code.
            if(!root.Name.LocalName.Equals("MPD",StringComparison.OrdinalIgnoreCase)||
               string.Equals(root.Attribute("type")?.Value,"dynamic",StringComparison.OrdinalIgnoreCase))throw new IOException("live_dash_cannot_be_downloaded_as_vod");
            // A ContentProtection element anywhere in the document rejects the whole manifest.
            if(doc.Descendants(ns+"ContentProtection").Any())throw new IOException("unsupported_drm_dash");
            var resources=new List<DashResource>();
            // Holds only the BaseURL elements created below, so the later sweep can remove every
            // other BaseURL.
            var declaredBaseUrls=new HashSet<XElement>();
            // Global resource counter across all periods. It becomes each resource's id and
            // local-name input, and it increments only when a resource is added.
            int id=0;
            foreach(var period in root.Elements(ns+"Period"))
            {
                var periodDuration=DashPeriodDuration(root,period);
                // Materialized because representations and segment elements are removed inside the
                // loop.
                foreach(var set in period.Elements(ns+"AdaptationSet").ToList())
                {
                    var reps=set.Elements(ns+"Representation").ToList();
                    if(reps.Count==0)continue;
                    // An unparsable or missing bandwidth counts as 0. Among bandwidths 800000, "x"
                    // and 2500000, the 2500000 one wins, and on ties the first in document order
                    // is kept.
                    var selected=reps.OrderByDescending(r=>long.TryParse(r.Attribute("bandwidth")?.Value,out var v)?v:0).First();
                    // The other representations are removed from the document, so the saved
                    // manifest describes only what is downloaded.
                    foreach(var other in reps.Where(r=>!ReferenceEquals(r,selected)).ToList())other.Remove();
                    // Without an id attribute the fallback uses the current counter, e.g. "r5"
                    // when five resources already exist.
                    var representationId=selected.Attribute("id")?.Value??$"r{id}";
                    long.TryParse(selected.Attribute("bandwidth")?.Value,out var bandwidth);
                    var repBase=ResolveDashBase(manifestUrl,selected,ns);
                    // A representation-level element takes precedence over the adaptation-set one;
                    // the same holds for the next two lines.
                    var segList=selected.Element(ns+"SegmentList")??set.Element(ns+"SegmentList");
                    var segTpl=selected.Element(ns+"SegmentTemplate")??set.Element(ns+"SegmentTemplate");
                    var segBase=selected.Element(ns+"SegmentBase")??set.Element(ns+"SegmentBase");
                    // All original addressing is stripped from both levels before a local-only
                    // version is added back.
                    selected.Elements(ns+"SegmentList").Remove();selected.Elements(ns+"SegmentTemplate").Remove();selected.Elements(ns+"SegmentBase").Remove();selected.Elements(ns+"BaseURL").Remove();
                    set.Elements(ns+"SegmentList").Remove();set.Elements(ns+"SegmentTemplate").Remove();set.Elements(ns+"SegmentBase").Remove();
                    // A SegmentList is used first, then a SegmentTemplate, otherwise the
                    // representation's base URL is treated as one file.
                    if(segList!=null)
                    {
                        var newList=new XElement(ns+"SegmentList");
                        // Only timing attributes are carried over, because every URL-bearing
                        // attribute is replaced with local names.
                        foreach(var a in segList.Attributes().Where(a=>a.Name.LocalName is "timescale" or "duration" or "presentationTimeOffset"))newList.SetAttributeValue(a.Name,a.Value);
                        // The copy constructor detaches the timeline from the original element.
                        var timeline=segList.Element(ns+"SegmentTimeline");if(timeline!=null)newList.Add(new XElement(timeline));
                        var initEl=segList.Element(ns+"Initialization");
                        // An Initialization without a sourceURL is dropped from the new list.
                        if(initEl!=null&&!string.IsNullOrWhiteSpace(initEl.Attribute("sourceURL")?.Value))
                        {
                            var uri=ResolveDashResource(manifestUrl,repBase,initEl.Attribute("sourceURL")!.Value);
                            var (off,len)=ParseDashRange(initEl.Attribute("range")?.Value);
                            var local=DashLocalName(e,id,uri);
                            var path=Path.Combine(_root,local);
                            resources.Add(new(id++,uri,off,len,path,local));
                            // The local entry gets no range attribute, only the local name.
                            newList.Add(new XElement(ns+"Initialization",new XAttribute("sourceURL",local)));
                        }
                        foreach(var sl in segList.Elements(ns+"SegmentURL"))
                        {
                            var href=sl.Attribute("media")?.Value;
                            // A SegmentURL without media aborts the whole download.
                            if(string.IsNullOrWhiteSpace(href))throw new IOException("unsupported_dash_segment_list");
                            var uri=ResolveDashResource(manifestUrl,repBase,href);
                            var (off,len)=ParseDashRange(sl.Attribute("mediaRange")?.Value);
                            var local=DashLocalName(e,id,uri);
                            var path=Path.Combine(_root,local);
                            resources.Add(new(id++,uri,off,len,path,local));
                            newList.Add(new XElement(ns+"SegmentURL",new XAttribute("media",local)));
                        }
                        selected.Add(newList);
                    }
                    else if(segTpl!=null)
                    {
                        var media=segTpl.Attribute("media")?.Value;
                        // A template without a media pattern cannot be expanded into segment URLs.
                        if(string.IsNullOrWhiteSpace(media))throw new IOException("unsupported_dash_template");
                        var newList=new XElement(ns+"SegmentList");
                        foreach(var a in segTpl.Attributes().Where(a=>a.Name.LocalName is "timescale" or "duration" or "presentationTimeOffset"))newList.SetAttributeValue(a.Name,a.Value);
                        var timeline=segTpl.Element(ns+"SegmentTimeline");if(timeline!=null)newList.Add(new XElement(timeline));
                        var init=segTpl.Attribute("initialization")?.Value;
                        if(!string.IsNullOrWhiteSpace(init))
                        {
                            // Number and time are both 0 for the initialization segment.
                            var expanded=ExpandDashTemplate(init,representationId,bandwidth,0,0);
                            var uri=ResolveDashResource(manifestUrl,repBase,expanded);
                            var local=DashLocalName(e,id,uri);
                            var path=Path.Combine(_root,local);
                            // A null offset and length mark the resource as the whole response,
                            // not a byte range.
                            resources.Add(new(id++,uri,null,null,path,local));
                            newList.Add(new XElement(ns+"Initialization",new XAttribute("sourceURL",local)));
                        }
                        // Each yielded pair fills the number and time placeholders of the media
                        // pattern, using the period duration from earlier.
                        foreach(var (number,time) in ExpandDashTimeline(segTpl,ns,periodDuration))
                        {
                            var expanded=ExpandDashTemplate(media,representationId,bandwidth,number,time);
                            var uri=ResolveDashResource(manifestUrl,repBase,expanded);
                            var local=DashLocalName(e,id,uri);
                            var path=Path.Combine(_root,local);
                            resources.Add(new(id++,uri,null,null,path,local));
                            newList.Add(new XElement(ns+"SegmentURL",new XAttribute("media",local)));
                        }
                        selected.Add(newList);
                    }
                    else
                    {
                        var uri=repBase;
                        // A base ending in "/" names a directory, leaving no single file to fetch.
                        if(uri.AbsolutePath.EndsWith("/",StringComparison.Ordinal))throw new IOException("unsupported_dash_layout");
                        var local=DashLocalName(e,id,uri);
                        var path=Path.Combine(_root,local);
                        resources.Add(new(id++,uri,null,null,path,local));
                        var baseElement=new XElement(ns+"BaseURL",local);
                        // The local BaseURL goes first among the representation's children.
                        selected.AddFirst(baseElement);
                        declaredBaseUrls.Add(baseElement);
                        // The SegmentBase is copied unchanged alongside the local single-file
                        // BaseURL.
                        if(segBase!=null)selected.Add(new XElement(segBase));
                    }
                }
            }
            // Both an empty result and more than 50000 resources are rejected.
            if(resources.Count==0||resources.Count>50000)throw new IOException("unsupported_dash_layout");
            // Removes BaseURL elements at every level except the ones just created, so nothing in
            // the saved manifest resolves to a remote address.
            foreach(var removedBase in doc.Descendants(ns+"BaseURL").Where(current=>!declaredBaseUrls.Contains(current)).ToList())
                removedBase.Remove();
            // A byte total exists only when every resource has a declared length; otherwise it is
            // 0 and percentages fall back to resource counts.
            var declaredTotal=resources.All(resource=>resource.Length.HasValue)?resources.Sum(resource=>resource.Length!.Value):0L;
            long received=0;
            var meterAt=Stopwatch.GetTimestamp();
            long meterBytes=0;
            // Seven resources run as batches 0–2, 3–5 and 6.
            for(int batchStart=0;batchStart<resources.Count;batchStart+=3)
            {
                token.ThrowIfCancellationRequested();
                var batch=resources.Skip(batchStart).Take(3).ToArray();
                var progress=new long[batch.Length];
                // Each task reports its running byte count into its own slot with an atomic
                // exchange, and the loop below reads the slots atomically.
                var tasks=batch.Select((resource,slot)=>DownloadDashResourceAsync(resource,token,bytes=>Interlocked.Exchange(ref progress[slot],bytes))).ToArray();
                var joined=Task.WhenAll(tasks);
                while(!joined.IsCompleted)
                {
                    // Wakes at least every 400 ms. Cancelling the token ends the delay, and the
                    // next line then throws.
                    await Task.WhenAny(joined,Task.Delay(400,token));
                    token.ThrowIfCancellationRequested();
                    long current=0;
                    for(int slot=0;slot<progress.Length;slot++)current+=Interlocked.Read(ref progress[slot]);
                    var downloadedNow=received+current;
                    var elapsed=Stopwatch.GetElapsedTime(meterAt);
                    // Bytes since the last tick divided by elapsed seconds: 1,200,000 bytes in 0.4
                    // s gives 3,000,000 B/s.
                    long speed=elapsed.TotalMilliseconds<=0?0:Math.Max(0,(long)((downloadedNow-meterBytes)/elapsed.TotalSeconds));
                    int segmentsDone=batchStart+tasks.Count(task=>task.IsCompletedSuccessfully);
                    // Capped at 99.9 so only completion reports 100. For example, 2 of 7 finished
                    // resources without a byte total gives about 28.6.
                    double percentage=declaredTotal>0?Math.Clamp(downloadedNow*100.0/declaredTotal,0,99.9):Math.Clamp(segmentsDone*100.0/resources.Count,0,99.9);
                    lock(_sync)
                    {
                        e.DownloadedBytes=downloadedNow;
                        e.TotalBytes=declaredTotal;
                        e.Percentage=percentage;
                        e.SpeedBytesPerSecond=speed;
                    }
                    // Checked on every tick, so a storage failure stops the download mid-batch.
                    EnsureActiveStorageAvailable();
                    _notify(new{type="offline.progress",id=e.Id,downloadedBytes=downloadedNow,totalBytes=declaredTotal,percentage,speedBytesPerSecond=speed});
                    meterAt=Stopwatch.GetTimestamp();meterBytes=downloadedNow;
                }
                // Awaiting rethrows the first failure of the batch, and the returned sizes are
                // added to the received total.
                var sizes=await joined;received+=sizes.Sum();
                // Without a byte total, the count of resources finished so far drives the
                // percentage.
                var wholePercentage=declaredTotal>0?Math.Clamp(received*100.0/declaredTotal,0,99.9):Math.Clamp(Math.Min(resources.Count,batchStart+batch.Length)*100.0/resources.Count,0,99.9);
                lock(_sync){e.DownloadedBytes=received;e.TotalBytes=declaredTotal;e.Percentage=wholePercentage;e.SpeedBytesPerSecond=0;}
                _notify(new{type="offline.progress",id=e.Id,downloadedBytes=received,totalBytes=declaredTotal,percentage=wholePercentage,speedBytesPerSecond=0L});
                meterAt=Stopwatch.GetTimestamp();meterBytes=received;
            }
            var part=Partial(e);
            // The manifest is written only after every resource has downloaded, and it goes to the
            // partial path first.
            await File.WriteAllTextAsync(part,doc.ToString(SaveOptions.DisableFormatting),System.Text.Encoding.UTF8,token);
            token.ThrowIfCancellationRequested();
            lock(_sync)
            {
                // If the entry was removed or replaced meanwhile, the result is treated as
                // cancelled and the file is not moved.
                if(!_entries.TryGetValue(e.Id,out var current)||!ReferenceEquals(e,current)) throw new OperationCanceledException(token);
                File.Move(part,Finished(e),true);
                // The total is set to the received bytes so the finished entry reports a
                // consistent size.
                e.DownloadedBytes=received;e.TotalBytes=received;e.Percentage=100;e.SpeedBytesPerSecond=0;e.Status="completed";e.ResumeOnLaunch=false;e.RetryCount=0;
            }
        }}

    /// <summary>
    /// Streams one segment into the temp file for the given slot and checks the byte range, content
    /// type and fMP4 box type. It returns the manifest index, temp path, byte count and uppercase
    /// hex SHA-256.
    /// </summary>
    private async Task<DownloadedHlsSegment> DownloadHlsSegmentToTempAsync(Entry e,int tempSlot,int manifestIndex,HlsSegment segment,bool fragmentedMp4,CancellationToken token,Action<long> progress)
    {
        var temp=HlsSegmentTemp(e,tempSlot);
        // A leftover temp file from earlier use of the slot is removed, ignoring IO errors.
        try{File.Delete(temp);}catch(IOException){}
        try{
            using var segmentHash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var response=await SendSafeMediaAsync(segment.Url,segment.Offset??0,token,segment.Length);response.EnsureSuccessStatusCode();
            // For a ranged request, offset 1000 with length 500 must come back as 206 with
            // Content-Range 1000-1499 and, if present, Content-Length 500.
            if(segment.Length is {} requestedSegmentLength)
            {
                var range=response.Content.Headers.ContentRange;
                if(response.StatusCode!=System.Net.HttpStatusCode.PartialContent||range is null||
                   range.From!=segment.Offset||range.To!=segment.Offset+requestedSegmentLength-1||
                   (response.Content.Headers.ContentLength is {} contentLength&&contentLength!=requestedSegmentLength))
                    throw new IOException("hls_provider_invalid_byte_range");
            }
            var mediaType=response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant()??"";
            // Rejects playlist, HTML, JSON and plain-text responses served in place of media.
            if(mediaType.Contains("mpegurl")||mediaType is "text/html" or "application/json" or "text/plain")
                throw new IOException("hls_segment_not_video");
            await using var input=await response.Content.ReadAsStreamAsync(token);await using var output=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.Read,131072,FileOptions.Asynchronous);
            long segmentBytes=0;
            if(fragmentedMp4)
            {
                // ReadExactlyAsync throws if the body is shorter than the 8-byte box header.
                var header=new byte[8];await input.ReadExactlyAsync(header,token);
                // In an ISO BMFF box header the first four bytes are the size and the next four
                // the type.
                var boxType=System.Text.Encoding.ASCII.GetString(header,4,4);
                // An initialization segment must start with ftyp or styp, and a media segment with
                // moof or styp.
                if(segment.Initialization?boxType is not("ftyp"or"styp"):!(boxType=="moof"||boxType=="styp"))throw new IOException("unsupported_fmp4_fragment_layout");
                // The header bytes count toward the size, the hash and the progress like any other
                // data.
                await output.WriteAsync(header,token);segmentHash.AppendData(header);segmentBytes+=header.Length;progress(segmentBytes);
            }
            var buffer=new byte[131072];int read;
            while((read=await input.ReadAsync(buffer,token))>0)
            {
                // Checked before writing, so bytes past the requested length never reach the file.
                if(segment.Length is {} exactSegmentLength&&segmentBytes+read>exactSegmentLength)
                    throw new IOException("hls_provider_invalid_byte_range");
                await output.WriteAsync(buffer.AsMemory(0,read),token);segmentHash.AppendData(buffer,0,read);segmentBytes+=read;progress(segmentBytes);
                // True when this chunk crossed a 4 MiB boundary, e.g. a total of 4,194,404 after a
                // 131072-byte read, so storage is checked about every 4 MiB.
                if((segmentBytes&4194303)<read)EnsureActiveStorageAvailable();
            }
            if(segmentBytes==0)throw new IOException("empty_hls_segment");
            if(segment.Length is {} acceptedSegmentLength && segmentBytes!=acceptedSegmentLength)throw new IOException("hls_provider_invalid_byte_range");
            await output.FlushAsync(token);
            // The hash covers exactly the bytes written to the temp file.
            return new DownloadedHlsSegment(manifestIndex,temp,segmentBytes,Convert.ToHexString(segmentHash.GetHashAndReset()));
        }
        catch{try{File.Delete(temp);}catch(IOException){}throw;}
    }
    /// <summary>
    /// Decides by path extension only, case-insensitively, so query strings do not affect it.
    /// </summary>
    private static bool IsFmp4Location(Uri uri)=>uri.AbsolutePath.EndsWith(".m4s",StringComparison.OrdinalIgnoreCase)||uri.AbsolutePath.EndsWith(".mp4",StringComparison.OrdinalIgnoreCase)||uri.AbsolutePath.EndsWith(".cmfv",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Resolves a playlist item against the current playlist URI. It allows only http or https, no
    /// downgrade from an https origin and no user info.
    /// </summary>
    private static Uri ResolveSafeHlsSegment(Uri origin,Uri current,string item)
    {
        if(!Uri.TryCreate(current, item, out var uri)||uri.Scheme is not("http" or "https")||
            (origin.Scheme=="https"&&uri.Scheme!="https")||!string.IsNullOrEmpty(uri.UserInfo))
            throw new IOException("unsafe_hls_segment_location");
        return uri;
    }
    private void ApplyDetectedTransferKind(Entry e,DownloadSourceProbe probe)
    {
        lock(_sync)
        {
            // An empty kind is treated as "direct" when comparing.
            var oldKind=string.IsNullOrWhiteSpace(e.Kind)?"direct":e.Kind;
            // DASH is stored as "mpd", HLS keeps the existing extension, and any other kind takes
            // the probe's extension after SafeExtension.
            var extension=probe.Kind switch
            {
                "dash"=>"mpd",
                "hls"=>e.Extension,
                _=>SafeExtension(probe.Extension)
            };
            var kindChanged=!string.Equals(oldKind,probe.Kind,StringComparison.Ordinal);
            // For HLS the extension never counts as a change.
            var extensionChanged=probe.Kind!="hls" && !string.Equals(e.Extension,extension,StringComparison.OrdinalIgnoreCase);
            // Any downloaded bytes or any partial, parallel-piece or HLS checkpoint file counts as
            // progress that a format change would invalidate.
            bool hasReusableBytes=e.DownloadedBytes>0 || File.Exists(Partial(e)) ||
                Enumerable.Range(0,3).Any(i=>File.Exists(ParallelPiece(e,i))) || File.Exists(HlsCheckpointFile(e));
            // A format change with existing progress is refused rather than mixing data from two
            // formats.
            if((kindChanged||extensionChanged)&&hasReusableBytes)throw new IOException("download_format_changed");
            if(kindChanged||extensionChanged)
            {
                try
                {
                    // Reached only when no reusable bytes exist. It clears leftover files of every
                    // kind, and IO errors are ignored.
                    File.Delete(Partial(e));
                    for(int i=0;i<3;i++){File.Delete(ParallelPiece(e,i));File.Delete(HlsSegmentTemp(e,i));}
                    DeleteDashResources(e);
                    RemoveCheckpointFile(e);
                }
                catch(IOException){}
                // A percentage of -1 is set when the kind or extension changes.
                e.DownloadedBytes=0;e.TotalBytes=0;e.Percentage=-1;
            }
            e.Kind=probe.Kind;if(probe.Kind!="hls")e.Extension=extension;
        }
    }
}
