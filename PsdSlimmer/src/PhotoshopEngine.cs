/*
 * Shrinks a PSD or PSB file in place: Photoshop opens it, strips XMP history and, in deep mode,
 * recursively cleans embedded smart objects, then saves a copy. Process writes a generated
 * ExtendScript job to the temp folder and launches Photoshop with it. It then polls until the
 * script writes a result file, relaying the script's log lines and a progress percentage
 * meanwhile. The copy replaces the source through AtomicReplace only if the script reports OK, the
 * copy exists and it is smaller than the original. Exceptions inside Process are logged and
 * returned as Failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace PsdSlimmer
{
    /// <summary>
    /// Outcome of one Process call: Saved means the source was replaced, Skipped means the copy was
    /// not smaller, and Failed covers every caught exception.
    /// </summary>
    enum ResultState { Saved, Skipped, Failed }

    internal sealed class PhotoshopEngine : IDisposable
    {
        private readonly Action<string> log;
        private readonly string photoshopExe;
        /// <summary>
        /// When true, the job script runs deepDoc over smart objects; otherwise it only cleans the
        /// top document's XMP.
        /// </summary>
        private readonly bool deepClean;
        /// <summary>
        /// May be null; every use checks it first. It receives 0 to 99 while root smart objects are
        /// handled, and 100 once the script has reported OK.
        /// </summary>
        private readonly Action<int> progressChanged;

        public PhotoshopEngine(Action<string> logger, bool deep, Action<int> progressCallback)
        {
            log = logger;
            deepClean = deep;
            progressChanged = progressCallback;
            // Resolved once here, so a constructor call throws InvalidOperationException when no
            // Photoshop.exe is found.
            photoshopExe = FindPhotoshop();
        }

        /// <summary>
        /// Tries the fixed install folder first. Otherwise it sorts every "Adobe Photoshop *"
        /// folder by name and walks from the end, taking the first that holds Photoshop.exe, so the
        /// name that sorts highest wins.
        /// </summary>
        private static string FindPhotoshop()
        {
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string adobe = Path.Combine(programFiles, "Adobe");
            string found = Path.Combine(adobe, "Adobe Photoshop 2025", "Photoshop.exe");
            if (!File.Exists(found)) found = null;
            if (Directory.Exists(adobe) && found == null)
            {
                string[] dirs = Directory.GetDirectories(adobe, "Adobe Photoshop *", SearchOption.TopDirectoryOnly);
                Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
                for (int i = dirs.Length - 1; i >= 0; i--)
                {
                    string candidate = Path.Combine(dirs[i], "Photoshop.exe");
                    if (File.Exists(candidate)) { found = candidate; break; }
                }
            }
            if (found == null) throw new InvalidOperationException("未找到 Photoshop.exe。请确认 Adobe Photoshop 已正确安装。");
            return found;
        }

        public ProcessResult Process(string source)
        {
            // The copy sits beside the source, on the same volume that File.Replace needs, and
            // keeps its extension, which the script uses to pick PSB or PSD saving.
            string temp = Path.Combine(Path.GetDirectoryName(source), ".psdslim_" + Guid.NewGuid().ToString("N") + Path.GetExtension(source));
            // One job id ties the script, result and log files together in the temp folder, so the
            // finally block can delete all three.
            string jobId = Guid.NewGuid().ToString("N");
            string jobFile = Path.Combine(Path.GetTempPath(), "psdslim_" + jobId + ".jsx");
            string resultFile = Path.Combine(Path.GetTempPath(), "psdslim_" + jobId + ".result");
            string taskLog = Path.Combine(Path.GetTempPath(), "psdslim_" + jobId + ".log");
            // Read before the try, so a missing source throws to the caller instead of returning
            // Failed.
            long originalSize = new FileInfo(source).Length;
            try
            {
                log("处理: " + source);
                // Written as UTF-8 without a BOM, so the script text begins with its "#target"
                // line.
                File.WriteAllText(jobFile, BuildJobScript(source, temp, resultFile, taskLog, deepClean), new UTF8Encoding(false));
                // Photoshop runs the generated script with -r. The process is not waited on, and its
                // handle is released at once; completion is signalled only by the result file.
                var psi = new ProcessStartInfo(photoshopExe, "-r \"" + jobFile + "\""); psi.UseShellExecute = true;
                using (System.Diagnostics.Process.Start(psi)) { }
                // Polls every 500 ms for at most two hours; the result file's appearance is the
                // only completion signal.
                DateTime deadline = DateTime.UtcNow.AddHours(2);
                int emittedLines = 0; int rootTotal = 0; int rootDone = 0;
                while (!File.Exists(resultFile) && DateTime.UtcNow < deadline)
                {
                    EmitNewLogLines(taskLog, ref emittedLines, ref rootTotal, ref rootDone);
                    Thread.Sleep(500);
                }
                if (!File.Exists(resultFile)) throw new TimeoutException("Photoshop 处理超过 2 小时，任务已超时。原文件未改动。");
                // One last drain picks up log lines written between the final poll and the result
                // file.
                EmitNewLogLines(taskLog, ref emittedLines, ref rootTotal, ref rootDone);
                string result = File.ReadAllText(resultFile, Encoding.UTF8);
                // Anything other than "OK…" is the script's own failure text, which becomes the
                // logged exception message.
                if (!result.StartsWith("OK", StringComparison.Ordinal)) throw new InvalidOperationException(result);
                // Substring(3) skips the "OK|" prefix; a bare "OK" has nothing after it to log.
                if (result.Length > 2) log(result.Substring(3));
                // Sent only after OK; the log parser caps its own values at 99.
                if (progressChanged != null) progressChanged(100);
                if (!File.Exists(temp)) throw new IOException("Photoshop 未生成临时文件。");
                long savedSize = new FileInfo(temp).Length;
                // Equal size counts as no gain; the copy is then discarded by the finally block.
                if (savedSize >= originalSize) { log("跳过（没有变小）: " + Size(originalSize) + " → " + Size(savedSize)); return new ProcessResult { State = ResultState.Skipped }; }
                // Nulling temp stops finally from touching the path, which now holds nothing after
                // the swap.
                AtomicReplace(temp, source); temp = null;
                log("成功: " + Size(originalSize) + " → " + Size(savedSize) + "，节省 " + Size(originalSize - savedSize));
                return new ProcessResult { State = ResultState.Saved, BytesSaved = originalSize - savedSize };
            }
            catch (Exception ex) { log("失败（原文件未改动）: " + ex.Message); return new ProcessResult { State = ResultState.Failed }; }
            finally
            {
                // Each cleanup is separately guarded, so one failed delete does not prevent the
                // others.
                if (temp != null) try { if (File.Exists(temp)) File.Delete(temp); } catch {}
                try { if (File.Exists(jobFile)) File.Delete(jobFile); } catch {}
                try { if (File.Exists(resultFile)) File.Delete(resultFile); } catch {}
                try { if (File.Exists(taskLog)) File.Delete(taskLog); } catch {}
            }
        }

        /// <summary>
        /// Rereads the whole log each poll and emits only lines from index emittedLines on, then
        /// advances it. Progress is root smart objects handled over the count reported at depth 0.
        /// For example, 3 done of 8 gives 3*100/8 = 37.
        /// </summary>
        private void EmitNewLogLines(string taskLog, ref int emittedLines, ref int rootTotal, ref int rootDone)
        {
            // The script may not have created the log yet.
            if (!File.Exists(taskLog)) return;
            string[] lines;
            try { lines = File.ReadAllLines(taskLog, Encoding.UTF8); }
            catch { return; }                       // Photoshop may still hold the file once; retry next cycle
            for (int i = emittedLines; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length > 0) log("Photoshop: " + line);
                // deepDoc writes this index line once per document; only the depth-0 one carries
                // the root smart-object total. The value 13 is the length of "smartObjects=".
                if (line.IndexOf("索引完成 depth=0", StringComparison.Ordinal) >= 0)
                {
                    int at = line.LastIndexOf("smartObjects=", StringComparison.Ordinal);
                    int total; if (at >= 0 && int.TryParse(line.Substring(at + 13).Trim(), out total)) rootTotal = total;
                }
                // Counts each root item once. It counts an open note, whose marker has a leading
                // space so that the following "cannot open" note is not also counted, or one of
                // the skip notes. The non-PSD skip note has no "layer=" and is not counted again.
                if (line.IndexOf("depth=0 layer=", StringComparison.Ordinal) >= 0 &&
                    (line.IndexOf(" 打开 depth=0", StringComparison.Ordinal) >= 0 || line.IndexOf("跳过", StringComparison.Ordinal) >= 0 || line.IndexOf("无法识别", StringComparison.Ordinal) >= 0))
                    rootDone++;
                // Without deep mode no index line appears, rootTotal stays 0, and no intermediate
                // progress is sent.
                if (rootTotal > 0 && progressChanged != null) progressChanged(Math.Min(99, (int)((long)rootDone * 100 / rootTotal)));
            }
            // Lines read in this pass are now counted as emitted, so the next poll starts after
            // them.
            emittedLines = lines.Length;
        }

        /// <summary>
        /// File.Replace swaps the files and keeps the old source as the backup. If the swap throws
        /// and the source is gone, the backup is moved back before the error is rethrown. Once the
        /// swap is done, a backup that cannot be deleted is left for the next run to remove.
        /// </summary>
        private static void AtomicReplace(string temp, string source)
        {
            string backup = source + ".psdslim_backup";
            try
            {
                // A backup left by an earlier run is removed first.
                if (File.Exists(backup)) File.Delete(backup);
                File.Replace(temp, source, backup, true);
                try { File.Delete(backup); } catch {}
            }
            catch
            {
                // Moves the backup back only when the source is missing. If the source still
                // exists, it stays as is.
                if (File.Exists(backup) && !File.Exists(source)) File.Move(backup, source);
                throw;
            }
        }

        /// <summary>
        /// Returns one script that fingerprints the open document with inspect() (size, resolution,
        /// mode, bit depth, profile and the layer tree with visibility, opacity, blend mode and
        /// kind). In deep mode, deepDoc recurses into embedded smart objects up to 20 levels, skips
        /// linked ones and those it cannot identify, and keys the rest by a hash of their
        /// descriptor. processedKeys and processingKeys skip duplicates and cycles. Layer
        /// visibility and selection are restored after each scan. Each edited child must match its
        /// fingerprint before it is saved, and any mismatch throws and rolls back the open
        /// children.
        /// </summary>
        private static string BuildJobScript(string source, string temp, string resultFile, string taskLog, bool deep)
        {
            // Main flow: clear any old result, truncate the log, open the source, fingerprint it,
            // load the XMP library and clean. It then saves a copy to temp: the PSB path uses an
            // action descriptor, otherwise PhotoshopSaveOptions, embedding the profile only if the
            // source had one. The copy is reopened and fingerprinted again, and done() writes
            // "OK|" with counts only when both fingerprints match. Errors close every tracked
            // document unsaved and write the message instead.
            return CommonJs() +
                "var d=null;var rf=new File(" + Js(resultFile) + ");var lf=new File(" + Js(taskLog) + ");lf.encoding='UTF8';var deepOpened=0,deepSkipped=0,openedDocs=[],processedKeys={},processingKeys={};" +
                "function done(s){rf.encoding='UTF8';rf.open('w');rf.write(s);rf.close();}" +
                "function note(s){lf.open('a');lf.writeln((new Date()).toTimeString()+' '+s);lf.close();}" +
                "if(rf.exists)rf.remove();lf.open('w');lf.write('');lf.close();note('任务启动');" +
                "function diff(a,b){var n=Math.min(a.length,b.length),i=0;while(i<n&&a.charAt(i)==b.charAt(i))i++;return i;}" +
                "function walk(ls){var a=[];for(var i=0;i<ls.length;i++){var l=ls[i],v=[l.typename,l.name,l.visible,l.opacity,l.blendMode.toString()];if(l.typename=='LayerSet')v.push(walk(l.layers));else{try{v.push(l.kind.toString());}catch(e){v.push('?');}}a.push(v);}return a;}" +
                "function inspect(x){return [x.width.as('px'),x.height.as('px'),x.resolution,x.mode.toString(),x.bitsPerChannel.toString(),x.colorProfileType.toString(),walk(x.layers)].toSource();}" +
                "function cleanXmp(x){var m=new XMPMeta(x.xmpMetadata.rawData);m.deleteProperty(XMPConst.NS_PHOTOSHOP,'DocumentAncestors');m.deleteProperty(XMPConst.NS_XMP_MM,'History');x.xmpMetadata.rawData=m.serialize();}" +
                "function snap(ls,a){for(var i=0;i<ls.length;i++){a.push([ls[i].id,ls[i].visible]);if(ls[i].typename=='LayerSet')snap(ls[i].layers,a);}}" +
                "function findLayer(ls,id){for(var i=0;i<ls.length;i++){if(ls[i].id==id)return ls[i];if(ls[i].typename=='LayerSet'){var z=findLayer(ls[i].layers,id);if(z)return z;}}return null;}" +
                "function indexLayers(ls,m){for(var i=0;i<ls.length;i++){m['i'+ls[i].id]=ls[i];if(ls[i].typename=='LayerSet')indexLayers(ls[i].layers,m);}}" +
                "function selectId(x,id){app.activeDocument=x;var ds=new ActionDescriptor(),rr=new ActionReference();rr.putIdentifier(charIDToTypeID('Lyr '),id);ds.putReference(charIDToTypeID('null'),rr);ds.putBoolean(charIDToTypeID('MkVs'),false);executeAction(charIDToTypeID('slct'),ds,DialogModes.NO);}" +
                "function forceVisible(x,id,v){app.activeDocument=x;var ds=new ActionDescriptor(),li=new ActionList(),rr=new ActionReference();rr.putIdentifier(charIDToTypeID('Lyr '),id);li.putReference(rr);ds.putList(charIDToTypeID('null'),li);executeAction(charIDToTypeID(v?'Shw ':'Hd  '),ds,DialogModes.NO);}" +
                "function restore(x,a){var m={};indexLayers(x.layers,m);for(var i=0;i<a.length;i++){try{var l=m['i'+a[i][0]];if(l&&l.visible!=a[i][1]){var ds=new ActionDescriptor(),li=new ActionList(),rr=new ActionReference();rr.putIdentifier(charIDToTypeID('Lyr '),a[i][0]);li.putReference(rr);ds.putList(charIDToTypeID('null'),li);executeAction(charIDToTypeID(a[i][1]?'Shw ':'Hd  '),ds,DialogModes.NO);}}catch(e){note('可见性恢复失败 id='+a[i][0]+' error='+e.message);}}}" +
                "function hashText(s){var h=2166136261;for(var i=0;i<s.length;i++){h^=s.charCodeAt(i);h+=(h<<1)+(h<<4)+(h<<7)+(h<<8)+(h<<24);}return (h>>>0).toString(16)+'_'+s.length;}" +
                "function smartKey(l){try{var r=new ActionReference();r.putIdentifier(charIDToTypeID('Lyr '),l.id);var z=executeActionGet(r),k=stringIDToTypeID('smartObject');if(!z.hasKey(k))return null;return hashText(z.getObjectValue(k).toStream());}catch(e){return null;}}" +
                "function smartItems(ls,a){for(var i=0;i<ls.length;i++){var l=ls[i];if(l.typename=='LayerSet')smartItems(l.layers,a);else if(l.kind==LayerKind.SMARTOBJECT)a.push([l.id,l.name,smartKey(l),linked(l),l.visible]);}}" +
                "function linked(l){try{var r=new ActionReference();r.putIdentifier(charIDToTypeID('Lyr '),l.id);var z=executeActionGet(r);var k=stringIDToTypeID('smartObject');if(!z.hasKey(k))return true;var so=z.getObjectValue(k);var q=stringIDToTypeID('linked');if(so.hasKey(q))return so.getBoolean(q);if(so.hasKey(stringIDToTypeID('link'))||so.hasKey(stringIDToTypeID('cloudAsset'))||so.hasKey(stringIDToTypeID('libraryName')))return true;return false;}catch(e){return true;}}" +
                "function deepDoc(x,depth){if(depth>20)throw new Error('智能对象嵌套超过20层');var original=inspect(x);note('进入 depth='+depth+' doc='+x.name);cleanXmp(x);var states=[],selectedId=null,items=[];note('开始建立图层索引 depth='+depth+' doc='+x.name);snap(x.layers,states);smartItems(x.layers,items);note('索引完成 depth='+depth+' doc='+x.name+' layers='+states.length+' smartObjects='+items.length);try{selectedId=x.activeLayer.id;}catch(e){}" +
                "function scan(){for(var i=0;i<items.length;i++){var item=items[i],layerId=item[0],layerName=item[1],key=item[2],vis=item[4];if(item[3]){deepSkipped++;note('跳过外链/未知 depth='+depth+' layer='+layerName);continue;}if(!key){deepSkipped++;note('无法识别内容键 depth='+depth+' layer='+layerName);continue;}if(processedKeys[key]||processingKeys[key]){deepSkipped++;note('跳过重复/循环内容 depth='+depth+' layer='+layerName+' key='+key);continue;}processingKeys[key]=true;app.activeDocument=x;selectId(x,layerId);note('打开 depth='+depth+' layer='+layerName+' id='+layerId+' visible='+vis+' key='+key);" +
                "executeAction(stringIDToTypeID('placedLayerEditContents'),new ActionDescriptor(),DialogModes.NO);if(app.activeDocument===x){forceVisible(x,layerId,vis);delete processingKeys[key];deepSkipped++;note('无法打开 depth='+depth+' layer='+layerName);continue;}deepOpened++;var child=app.activeDocument,childName=child.name;openedDocs.push(child);if(!/\\.(psd|psb)$/i.test(childName)){try{child.close(SaveOptions.DONOTSAVECHANGES);}catch(nonLayeredClose){}openedDocs.pop();processedKeys[key]=true;delete processingKeys[key];deepSkipped++;app.activeDocument=x;forceVisible(x,layerId,vis);note('跳过非PSD/PSB智能对象 depth='+(depth+1)+' doc='+childName);continue;}try{deepDoc(child,depth+1);child.close(SaveOptions.SAVECHANGES);openedDocs.pop();processedKeys[key]=true;note('已保存 depth='+(depth+1)+' doc='+childName);}catch(ce){try{child.close(SaveOptions.DONOTSAVECHANGES);}catch(closeError){}openedDocs.pop();note('回滚 depth='+(depth+1)+' error='+ce.message);throw ce;}finally{delete processingKeys[key];app.activeDocument=x;forceVisible(x,layerId,vis);}}}" +
                "try{scan();}finally{app.activeDocument=x;try{if(selectedId)selectId(x,selectedId);}catch(e){}restore(x,states);}var current=inspect(x);if(current!=original){var at=diff(original,current);note('结构差异 depth='+depth+' doc='+x.name+' index='+at+' before='+original.substr(Math.max(0,at-80),200)+' after='+current.substr(Math.max(0,at-80),200));throw new Error('智能对象清理后图层结构或可见状态发生变化: '+x.name+' index='+at);}note('完成 depth='+depth+' doc='+x.name);}" +
                "try{note('开始打开主文件');d=app.open(new File(" + Js(source) + "));note('主文件已打开，开始结构扫描');var before=inspect(d);var keepProfile=(d.colorProfileType!=ColorProfile.NONE);if(ExternalObject.AdobeXMPScript==undefined) ExternalObject.AdobeXMPScript=new ExternalObject('lib:AdobeXMPScript');" + (deep ? "deepDoc(d,0);" : "cleanXmp(d);") +
                "var f=new File(" + Js(temp) + ");if(" + Js(Path.GetExtension(temp).ToLowerInvariant()) + "=='.psb'){var sd=new ActionDescriptor();var fd=new ActionDescriptor();sd.putObject(charIDToTypeID('As  '),stringIDToTypeID('largeDocumentFormat'),fd);sd.putPath(charIDToTypeID('In  '),f);sd.putBoolean(charIDToTypeID('Cpy '),true);executeAction(charIDToTypeID('save'),sd,DialogModes.NO);}else{var o=new PhotoshopSaveOptions();o.layers=true;o.embedColorProfile=keepProfile;d.saveAs(f,o,true,Extension.LOWERCASE);}" +
                "d.close(SaveOptions.DONOTSAVECHANGES);d=null;d=app.open(f);var after=inspect(d);d.close(SaveOptions.DONOTSAVECHANGES);d=null;if(before==after)done('OK|嵌入式智能对象已处理 '+deepOpened+'，外链/云端/无法确认对象已跳过 '+deepSkipped);else done('校验未通过：处理前后文档或图层结构不同，原文件已保留。');}" +
                "catch(e){note('任务失败 '+e.message+' line='+e.line);while(openedDocs.length){var od=openedDocs.pop();try{od.close(SaveOptions.DONOTSAVECHANGES);}catch(_close){}}try{if(d)d.close(SaveOptions.DONOTSAVECHANGES);}catch(_e){}done('Photoshop: '+e.message+' (line '+e.line+')');}";
        }

        /// <summary>
        /// Turning dialogs off keeps Photoshop from blocking on a prompt while no one is watching.
        /// </summary>
        private static string CommonJs() { return "#target photoshop\napp.displayDialogs=DialogModes.NO;\n"; }
        /// <summary>
        /// Makes a single-quoted JavaScript literal; for example, C:\a'b becomes 'C:\\a\'b'.
        /// Backslashes are escaped first so the later escapes are not doubled.
        /// </summary>
        private static string Js(string s) { return "'" + s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n") + "'"; }
        /// <summary>
        /// Divides by 1024 while the value is at least 1024 and a larger unit remains, so 1536
        /// gives "1.5 KB" and anything past GB stays in GB.
        /// </summary>
        private static string Size(long n) { string[] u = { "B", "KB", "MB", "GB" }; double v = n; int i = 0; while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; } return v.ToString("0.##") + " " + u[i]; }
        public void Dispose() { }
    }
}
