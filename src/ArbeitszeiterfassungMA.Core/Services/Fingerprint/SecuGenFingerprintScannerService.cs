/*
 * Drives a fingerprint reader through an SDK assembly that is located on disk and loaded at run
 * time, so every SDK type, constructor and method is reached by reflection instead of compile-time
 * references. The first public call runs EnsureInitialized, which loads the assembly, prepares
 * native DLL lookup, then tries device names until a manager instance opens a device, and caches
 * the image size and template buffer size. Capture methods grab a raw image, check its quality and
 * turn it into a template, and Match compares two templates. All SDK work runs under one lock, and
 * Dispose closes the device so the next call initializes again.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ArbeitszeiterfassungMA.Services.Fingerprint
{
    /// <summary>
    /// One instance owns at most one SDK manager; concurrent callers are serialized on _syncRoot
    /// rather than each getting their own device handle.
    /// </summary>
    public sealed class SecuGenFingerprintScannerService : IDisposable
    {
        /// <summary>
        /// Passed to both GetImageEx overloads as the capture timeout; the plain GetImage fallback
        /// receives no timeout.
        /// </summary>
        private const int DefaultTimeoutMilliseconds = 10000;
        /// <summary>
        /// Minimum image quality for enrollment, stricter than VerificationQuality; it goes to the
        /// SDK capture call and is checked again by CaptureTemplate.
        /// </summary>
        private const int EnrollmentQuality = 50;
        private const int VerificationQuality = 40;
        /// <summary>
        /// Probed in this order for each search location; the first file that exists and loads
        /// wins.
        /// </summary>
        private static readonly string[] SdkAssemblyFileNames =
        {
            "SecuGen.FDxSDKPro.DotNet.Windows.dll",
            "SecuGen.FDxSDKPro.Windows.dll",
            "SecuGen.FdxSdkPro.Windows.dll"
        };
        /// <summary>
        /// GetSdkType prefixes each namespace in turn, so the first namespace that contains the
        /// requested type name is used.
        /// </summary>
        private static readonly string[] SdkNamespaces =
        {
            "SecuGen.FDxSDKPro.DotNet.Windows",
            "SecuGen.FDxSDKPro.Windows"
        };
        /// <summary>
        /// Guards every manager field. Monitor locks are reentrant, which lets EnsureInitialized
        /// call Dispose and CaptureEnrollmentAsync call Match while the lock is already held.
        /// </summary>
        private readonly object _syncRoot = new object();

        /// <summary>
        /// Typed as object because the manager type is only known after the assembly is loaded;
        /// null until CreateManager succeeds and again after Dispose.
        /// </summary>
        private object _manager;
        private Type _managerType;
        private Type _securityLevelType;
        /// <summary>
        /// Set by LoadDeviceInfo and used to size the raw image buffer and to pass the dimensions
        /// to GetImageQuality.
        /// </summary>
        private int _imageWidth;
        private int _imageHeight;
        /// <summary>
        /// Buffer length for CreateTemplate before the result is trimmed to the reported size.
        /// </summary>
        private int _maxTemplateSize;
        /// <summary>
        /// Becomes true only after the whole open sequence succeeded; Dispose resets it, so the
        /// next public call reinitializes.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Forces initialization and reports the cached device values; any initialization failure
        /// reaches the caller as the exception thrown by EnsureInitialized.
        /// </summary>
        public string TestConnection()
        {
            lock (_syncRoot)
            {
                EnsureInitialized();
                return string.Format(
                    CultureInfo.CurrentCulture,
                    "Scanner bereit. Bildgröße: {0} x {1}, Templatepuffer: {2} Byte.",
                    _imageWidth,
                    _imageHeight,
                    _maxTemplateSize);
            }
        }

        /// <summary>
        /// Captures the same finger twice, requires the two templates to match each other, and
        /// returns the better capture.
        /// </summary>
        public Task<FingerprintCaptureResult> CaptureEnrollmentAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(() =>
            {
                // Cancellation is checked only before and between captures; a capture already
                // running is not interrupted and can wait up to DefaultTimeoutMilliseconds.
                cancellationToken.ThrowIfCancellationRequested();
                lock (_syncRoot)
                {
                    EnsureInitialized();
                    FingerprintCaptureResult first = CaptureTemplate(EnrollmentQuality);
                    cancellationToken.ThrowIfCancellationRequested();
                    FingerprintCaptureResult second = CaptureTemplate(EnrollmentQuality);

                    // Match takes _syncRoot again, which the reentrant lock allows.
                    if (!Match(first.Template, second.Template))
                    {
                        throw new InvalidOperationException("Die beiden Scans passen nicht zusammen. Finger bitte erneut sauber auflegen und Einlernen wiederholen.");
                    }

                    // Qualities 62 and 55 return the first capture; equal values, including 0 and
                    // 0 when the SDK offers no quality method, also return the first.
                    return first.Quality >= second.Quality ? first : second;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Single capture at the lower VerificationQuality threshold; the caller compares the
        /// returned template with a stored one through Match.
        /// </summary>
        public Task<FingerprintCaptureResult> CaptureVerificationAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                lock (_syncRoot)
                {
                    EnsureInitialized();
                    return CaptureTemplate(VerificationQuality);
                }
            }, cancellationToken);
        }

        public bool Match(byte[] registeredTemplate, byte[] probeTemplate)
        {
            // Returns false before touching the SDK, so null or empty templates never trigger
            // device initialization.
            if (registeredTemplate == null || registeredTemplate.Length == 0 || probeTemplate == null || probeTemplate.Length == 0)
            {
                return false;
            }

            lock (_syncRoot)
            {
                EnsureInitialized();
                // Picks the enum member named NORMAL in any letter case; without the enum type the
                // raw int 3 is passed, and without the member the enum value 3 is used.
                object normalSecurity = CreateEnumValue(_securityLevelType, new[] { "NORMAL", "Normal" }, 3);
                // The last slot receives the SDK's output flag; reflection copies out and ref
                // results back into this array after the call.
                object[] args = { registeredTemplate, probeTemplate, normalSecurity, false };
                ThrowIfError(InvokeInt("MatchTemplate", args), "MatchTemplate");
                // A missing or non-boolean output counts as no match.
                return args[3] is bool && (bool)args[3];
            }
        }

        /// <summary>
        /// Repeated calls return at once because _manager is already null; the cached SDK types
        /// stay loaded for the next initialization.
        /// </summary>
        public void Dispose()
        {
            lock (_syncRoot)
            {
                if (_manager == null)
                {
                    return;
                }

                // Calls a parameterless CloseDevice only if the manager type has one; otherwise
                // nothing is closed before disposal.
                TryInvoke("CloseDevice");
                (_manager as IDisposable)?.Dispose();
                _manager = null;
                _initialized = false;
            }
        }

        /// <summary>
        /// Runs in a fixed order: load assembly, resolve types, then per device name create
        /// manager, Init, OpenDevice, read image size, read template size and set the template
        /// format. Device info and template size are read only after the device is open, and
        /// _initialized is set last so any exception leaves it false.
        /// </summary>
        private void EnsureInitialized()
        {
            if (_initialized)
            {
                return;
            }

            Assembly sdkAssembly = LoadSdkAssembly();
            _managerType = GetSdkType(sdkAssembly, "SGFingerPrintManager");
            if (_managerType == null)
            {
                throw new TypeLoadException("SGFingerPrintManager wurde in der SecuGen-SDK-Assembly nicht gefunden.");
            }

            // Optional types: null means the SDK lacks them, and later steps fall back to defaults
            // or to the parameterless constructor.
            _securityLevelType = GetSdkType(sdkAssembly, "SGFPMSecurityLevel", false);
            Type deviceNameType = GetSdkType(sdkAssembly, "SGFPMDeviceName", false);
            List<string> attemptedNames = new List<string>();
            Exception lastError = null;
            // A nonzero Init or OpenDevice code, or any exception, moves on to the next candidate
            // while keeping the last error for the final message.
            foreach (object deviceName in BuildDeviceNameCandidates(deviceNameType))
            {
                // A null candidate is recorded as an empty name, so attemptedNames is empty only
                // when the device-name enum exists but no member matched.
                attemptedNames.Add(Convert.ToString(deviceName, CultureInfo.InvariantCulture) ?? string.Empty);
                try
                {
                    // A null candidate means the SDK has no device-name enum, and CreateManager
                    // then falls back to the parameterless constructor. The manager of a failed
                    // candidate is closed and disposed first.
                    Dispose();
                    _manager = CreateManager(deviceName, deviceNameType);
                    int initResult = InvokeInitIfAvailable(deviceName, deviceNameType);
                    // The SDK reports success as 0, matching the rule in ThrowIfError.
                    if (initResult != 0)
                    {
                        lastError = new InvalidOperationException("Init meldet Fehlercode " + initResult.ToString(CultureInfo.InvariantCulture) + ".");
                        // The failed manager stays in _manager until the Dispose at the top of the
                        // next iteration closes it.
                        continue;
                    }

                    int openResult = InvokeOpenDevice(sdkAssembly);
                    if (openResult != 0)
                    {
                        lastError = new InvalidOperationException("OpenDevice meldet Fehlercode " + openResult.ToString(CultureInfo.InvariantCulture) + ".");
                        continue;
                    }

                    // Needs an open device because the SDK fills the info object from the
                    // hardware.
                    LoadDeviceInfo(sdkAssembly);
                    _maxTemplateSize = GetMaxTemplateSize();
                    SetTemplateFormatIfAvailable(sdkAssembly);
                    // Reached only after every step above succeeded for this candidate.
                    _initialized = true;
                    return;
                }
                catch (Exception ex)
                {
                    // Keeping the exception lets its message and the exception itself appear in
                    // the final error below.
                    lastError = ex;
                    Dispose();
                }
            }

            string attempts = attemptedNames.Count == 0
                ? "keine passende DeviceName-Enumeration gefunden"
                : string.Join(", ", attemptedNames);
            // The last failure is attached as the inner exception so its stack trace survives.
            throw new InvalidOperationException(
                "SecuGen-Scanner konnte nicht initialisiert werden. "
                + "Prüfe: SecuGen FDx SDK Pro for Windows installiert/entpackt, passende 32/64-Bit-DLLs zum Prozess, SDK-/Legacy-Treiber statt reinem WBF/Windows-Hello-Treiber, USB-Verbindung. "
                + "Getestete Gerätenamen: " + attempts + "."
                + (lastError == null ? string.Empty : " Letzter Fehler: " + lastError.Message), lastError);
        }

        /// <summary>
        /// Captures one image, rejects it when its measured quality is too low, and converts it
        /// into a template labelled with a constant format string.
        /// </summary>
        private FingerprintCaptureResult CaptureTemplate(int minQuality)
        {
            // One byte per pixel: a 300 x 400 device gives a 120000-byte buffer.
            byte[] image = new byte[_imageWidth * _imageHeight];
            ThrowIfError(InvokeCapture(image, minQuality), "GetImageEx/GetImage");

            int quality = GetImageQuality(image);
            // Quality 0 means not measured, because GetImageQuality returns 0 when the SDK lacks
            // that method, so the check is skipped; with minQuality 50, quality 45 throws and 0
            // passes.
            if (quality > 0 && quality < minQuality)
            {
                throw new InvalidOperationException("Scanqualität zu niedrig (" + quality.ToString(CultureInfo.InvariantCulture) + "). Finger neu auflegen und erneut scannen.");
            }

            byte[] template = CreateTemplate(image, quality);
            return new FingerprintCaptureResult
            {
                Template = template,
                Quality = quality,
                TemplateFormat = "SG400"
            };
        }

        /// <summary>
        /// Writes into a buffer of _maxTemplateSize bytes and then trims it to the size the SDK
        /// reports for the finished template.
        /// </summary>
        private byte[] CreateTemplate(byte[] image, int quality)
        {
            byte[] template = new byte[_maxTemplateSize];
            MethodInfo method = FindCreateTemplateMethod();
            int templateResult;

            // The three-parameter overload expects a finger-info object first, built with the
            // measured quality.
            if (method.GetParameters().Length == 3)
            {
                Type fingerInfoType = method.GetParameters()[0].ParameterType;
                object fingerInfo = CreateFingerInfo(fingerInfoType, quality);
                // A null return, as from a void method, is read as 0 and therefore as success.
                templateResult = Convert.ToInt32(method.Invoke(_manager, new object[] { fingerInfo, image, template }) ?? 0, CultureInfo.InvariantCulture);
            }
            else
            {
                templateResult = Convert.ToInt32(method.Invoke(_manager, new object[] { image, template }) ?? 0, CultureInfo.InvariantCulture);
            }

            ThrowIfError(templateResult, "CreateTemplate");
            int templateSize = GetTemplateSize(template);
            // With a 400-byte buffer and a reported size of 312 the template shrinks to 312 bytes;
            // a size of 0 or of at least 400 leaves it unchanged.
            if (templateSize > 0 && templateSize < template.Length)
            {
                Array.Resize(ref template, templateSize);
            }

            return template;
        }

        /// <summary>
        /// Prefers the two-parameter overload (image, template) and falls back to the one that also
        /// takes finger info.
        /// </summary>
        private MethodInfo FindCreateTemplateMethod()
        {
            MethodInfo method = _managerType.GetMethods().FirstOrDefault(x => x.Name == "CreateTemplate" && x.GetParameters().Length == 2);
            if (method != null)
            {
                return method;
            }

            MethodInfo fallback = _managerType.GetMethods().FirstOrDefault(x => x.Name == "CreateTemplate" && x.GetParameters().Length == 3);
            if (fallback != null)
            {
                return fallback;
            }

            throw new MissingMethodException("SecuGen SDK-Methode nicht gefunden.", "CreateTemplate");
        }

        /// <summary>
        /// Fills the finger-info object; members the SDK type lacks are skipped silently by
        /// WriteIntMember.
        /// </summary>
        private static object CreateFingerInfo(Type fingerInfoType, int quality)
        {
            object fingerInfo = Activator.CreateInstance(fingerInfoType);
            if (fingerInfo == null)
            {
                throw new InvalidOperationException("SGFPMFingerInfo konnte nicht erstellt werden.");
            }

            WriteIntMember(fingerInfo, "FingerNumber", 1);
            // An unmeasured quality of 0 is replaced by 80 so the SDK receives a positive value.
            WriteIntMember(fingerInfo, "ImageQuality", quality > 0 ? quality : 80);
            WriteIntMember(fingerInfo, "ImpressionType", 0);
            WriteIntMember(fingerInfo, "ViewNumber", 1);
            return fingerInfo;
        }

        private static Assembly LoadSdkAssembly()
        {
            // Distinct drops paths reached twice, such as a direct probe path also found by the
            // recursive search.
            List<string> candidates = BuildSdkAssemblyProbePaths().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<string> loadErrors = new List<string>();
            foreach (string candidate in candidates.Where(File.Exists))
            {
                try
                {
                    // Native lookup is prepared before loading because the managed assembly
                    // depends on native libraries that must be resolvable once its types are used.
                    PrepareNativeDllResolution(candidate);
                    return Assembly.LoadFrom(candidate);
                }
                catch (Exception ex)
                {
                    loadErrors.Add(candidate + ": " + ex.Message);
                }
            }

            // The second argument becomes the exception's FileName, listing all accepted assembly
            // names.
            throw new FileNotFoundException(
                "SecuGen SDK-Assembly nicht gefunden. Die Datei ist kein sinnvoller Einzel-Download aus dem Internet. "
                + "Installiere/entpacke das offizielle SecuGen FDx SDK Pro for Windows und kopiere für den Programmordner entweder "
                + "SecuGen.FDxSDKPro.DotNet.Windows.dll oder SecuGen.FDxSDKPro.Windows.dll sowie die nativen Runtime-DLLs aus Bin/x64 bzw. Bin/i386 "
                + "in denselben Ordner oder in den Unterordner SecuGen. Mindestens: sgfplib.dll, sgfpamx.dll; bei neueren SDKs zusätzlich sgwsqlib.dll. "
                + "Alternativ kann das SDK unter C:\\Program Files\\SecuGen\\FDx SDK Pro for Windows liegen. "
                + (loadErrors.Count == 0 ? string.Empty : "Gefundene, aber nicht ladbare Dateien: " + string.Join(" | ", loadErrors)),
                string.Join(" oder ", SdkAssemblyFileNames));
        }

        /// <summary>
        /// Fixed locations for every file name come first, then a recursive search under the SDK
        /// roots; the sequence is lazy, so directory trees are only scanned when no earlier
        /// candidate loaded.
        /// </summary>
        private static IEnumerable<string> BuildSdkAssemblyProbePaths()
        {
            foreach (string fileName in SdkAssemblyFileNames)
            {
                yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SecuGen", fileName);
                // Only the directory matching the process bitness is probed here, because a
                // managed wrapper of the other bitness cannot be used.
                yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SecuGen", "DotNet", "Bin", CurrentArchitectureDirectoryName(), fileName);
                yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SecuGen", "FDx SDK Pro for Windows", "DotNet", "Bin", CurrentArchitectureDirectoryName(), fileName);
                yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "SecuGen", "FDx SDK Pro for Windows", "DotNet", "Bin", CurrentArchitectureDirectoryName(), fileName);
            }

            foreach (string root in BuildSdkSearchRoots())
            {
                foreach (string fileName in SdkAssemblyFileNames)
                {
                    foreach (string discovered in SafeEnumerateFiles(root, fileName))
                    {
                        yield return discovered;
                    }
                }
            }
        }

        /// <summary>
        /// Roots for the recursive search: the application's SecuGen subfolder and both Program
        /// Files SDK folders.
        /// </summary>
        private static IEnumerable<string> BuildSdkSearchRoots()
        {
            yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SecuGen");
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SecuGen", "FDx SDK Pro for Windows");
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "SecuGen", "FDx SDK Pro for Windows");
        }

        /// <summary>
        /// The file list is materialized inside try because C# does not allow yield return inside a
        /// try block that has a catch clause; an access error ends the search of that root with no
        /// results.
        /// </summary>
        private static IEnumerable<string> SafeEnumerateFiles(string root, string fileName)
        {
            if (!Directory.Exists(root))
            {
                yield break;
            }

            IReadOnlyList<string> files;
            try
            {
                files = Directory.EnumerateFiles(root, fileName, SearchOption.AllDirectories).ToList();
            }
            catch
            {
                yield break;
            }

            foreach (string file in files)
            {
                yield return file;
            }
        }

        /// <summary>
        /// Makes the native SDK libraries findable for the process by prepending their directories
        /// to PATH and setting the DLL search directory.
        /// </summary>
        private static void PrepareNativeDllResolution(string sdkAssemblyPath)
        {
            List<string> nativeDirectories = BuildNativeLibraryDirectories(sdkAssemblyPath)
                .Where(Directory.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (nativeDirectories.Count == 0)
            {
                return;
            }

            string currentPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            string[] existing = currentPath.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries);
            // Only directories not already on PATH are added, compared case-insensitively.
            List<string> missing = nativeDirectories
                .Where(dir => !existing.Contains(dir, StringComparer.OrdinalIgnoreCase))
                .ToList();
            if (missing.Count > 0)
            {
                // Missing directories go in front: with PATH "A;B" and missing X the result is
                // "X;A;B". The change affects only this process and processes it starts.
                Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator.ToString(), missing.Concat(existing)));
            }

            // nativeDirectories[0] is the assembly's own directory, which exists because the
            // assembly file was found there. Failures here are ignored so loading can still
            // proceed through PATH.
            try
            {
                // Best-effort fallback for native DLLs dependencies that are resolved by the process loader.
                SetDllDirectory(nativeDirectories[0]);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Yields the assembly directory, the application directory and its SecuGen subfolder, then
        /// walks from the assembly directory up to the drive root, yielding Bin with both
        /// architecture names at each level, the process's own bitness first.
        /// </summary>
        private static IEnumerable<string> BuildNativeLibraryDirectories(string sdkAssemblyPath)
        {
            string assemblyDirectory = Path.GetDirectoryName(sdkAssemblyPath);
            if (string.IsNullOrWhiteSpace(assemblyDirectory))
            {
                yield break;
            }

            yield return assemblyDirectory;
            yield return AppDomain.CurrentDomain.BaseDirectory;
            yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SecuGen");

            DirectoryInfo current = new DirectoryInfo(assemblyDirectory);
            while (current != null)
            {
                foreach (string architectureDirectory in ArchitectureDirectoryNames())
                {
                    yield return Path.Combine(current.FullName, "Bin", architectureDirectory);
                }

                // Yields the same two paths as the loop above for this folder; the caller's
                // Distinct removes the repeats.
                if (current.Name.Equals("FDx SDK Pro for Windows", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (string architectureDirectory in ArchitectureDirectoryNames())
                    {
                        yield return Path.Combine(current.FullName, "Bin", architectureDirectory);
                    }
                }

                current = current.Parent;
            }
        }

        /// <summary>
        /// Folder names the SDK uses for 64-bit and 32-bit binaries.
        /// </summary>
        private static string CurrentArchitectureDirectoryName()
        {
            return Environment.Is64BitProcess ? "x64" : "i386";
        }

        /// <summary>
        /// The matching bitness comes first so its directory lands earlier in PATH.
        /// </summary>
        private static IEnumerable<string> ArchitectureDirectoryNames()
        {
            if (Environment.Is64BitProcess)
            {
                yield return "x64";
                yield return "i386";
            }
            else
            {
                yield return "i386";
                yield return "x64";
            }
        }

        /// <summary>
        /// Returns null for an optional type that no namespace contains; a required one throws and
        /// lists the namespaces tried.
        /// </summary>
        private static Type GetSdkType(Assembly assembly, string typeName, bool required = true)
        {
            foreach (string namespaceName in SdkNamespaces)
            {
                Type type = assembly.GetType(namespaceName + "." + typeName, false);
                if (type != null)
                {
                    return type;
                }
            }

            if (required)
            {
                throw new TypeLoadException("SecuGen-SDK-Typ " + typeName + " wurde nicht gefunden. Unterstützte Namespaces: " + string.Join(", ", SdkNamespaces) + ".");
            }

            return null;
        }

        /// <summary>
        /// Without a device-name enum a single null candidate is yielded, which leads to the
        /// parameterless constructor and no Init call.
        /// </summary>
        private static IEnumerable<object> BuildDeviceNameCandidates(Type deviceNameType)
        {
            if (deviceNameType == null || !deviceNameType.IsEnum)
            {
                yield return null;
                yield break;
            }

            // Tried in this order; names the enum lacks are skipped.
            string[] preferredNames =
            {
                "DEV_AUTO",
                "DEV_FDU08",
                "DEV_FDU05",
                "DEV_FDU08A",
                "DEV_FDU08AL",
                "DEV_U20",
                "DEV_U20_A",
                "DEV_U20A",
                "DEV_HU20",
                "DEV_HU20_A",
                "DEV_HU20A",
                "DEV_FDU04",
                "DEV_FDU03",
                "DEV_FDU02"
            };

            string[] enumNames = Enum.GetNames(deviceNameType);
            foreach (string name in preferredNames)
            {
                // Matches case-insensitively but parses the enum's own spelling so Enum.Parse
                // succeeds.
                string match = enumNames.FirstOrDefault(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    yield return Enum.Parse(deviceNameType, match);
                }
            }

            // Adds any member containing U20, FDU05 or FDU08; a member already yielded above, such
            // as DEV_FDU05, is yielded again and tried a second time.
            foreach (string name in enumNames.Where(x => ContainsOrdinalIgnoreCase(x, "U20") || ContainsOrdinalIgnoreCase(x, "FDU05") || ContainsOrdinalIgnoreCase(x, "FDU08")))
            {
                yield return Enum.Parse(deviceNameType, name);
            }
        }

        /// <summary>
        /// Uses a constructor taking the device-name enum when one exists; otherwise the
        /// parameterless constructor, with the device name then handed to Init.
        /// </summary>
        private object CreateManager(object deviceName, Type deviceNameType)
        {
            if (_managerType == null)
            {
                throw new InvalidOperationException("SecuGen Manager-Typ wurde nicht geladen.");
            }

            if (deviceName != null && deviceNameType != null)
            {
                ConstructorInfo deviceConstructor = _managerType.GetConstructor(new[] { deviceNameType });
                if (deviceConstructor != null)
                {
                    return deviceConstructor.Invoke(new[] { deviceName });
                }
            }

            object manager = Activator.CreateInstance(_managerType);
            if (manager == null)
            {
                throw new InvalidOperationException("SGFingerPrintManager konnte nicht erstellt werden.");
            }

            return manager;
        }

        /// <summary>
        /// Returns 0, treated as success, when there is no device name or no Init overload taking
        /// that enum.
        /// </summary>
        private int InvokeInitIfAvailable(object deviceName, Type deviceNameType)
        {
            if (_managerType == null || _manager == null)
            {
                throw new InvalidOperationException("SecuGen Manager ist nicht initialisiert.");
            }

            if (deviceName == null || deviceNameType == null)
            {
                return 0;
            }

            MethodInfo method = _managerType.GetMethod("Init", new[] { deviceNameType });
            if (method == null)
            {
                return 0;
            }

            return Convert.ToInt32(method.Invoke(_manager, new[] { deviceName }) ?? 0, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Opens the device at the USB auto-detect port address when the SDK enum has that member,
        /// else at 0xFF.
        /// </summary>
        private int InvokeOpenDevice(Assembly assembly)
        {
            Type portAddrType = GetSdkType(assembly, "SGFPMPortAddr", false);
            object portAddr = 0xFF;
            if (portAddrType != null && portAddrType.IsEnum)
            {
                string usbAuto = Enum.GetNames(portAddrType).FirstOrDefault(x => x.Equals("USB_AUTO_DETECT", StringComparison.OrdinalIgnoreCase));
                if (usbAuto != null)
                {
                    portAddr = Enum.Parse(portAddrType, usbAuto);
                }
            }

            MethodInfo openMethod = FindMethod("OpenDevice", 1);
            Type parameterType = openMethod.GetParameters()[0].ParameterType;
            // Going through int lets the same address feed an OpenDevice parameter that is either
            // an enum or a numeric type.
            int intAddr = Convert.ToInt32(portAddr, CultureInfo.InvariantCulture);
            object convertedAddr = parameterType.IsEnum
                ? Enum.ToObject(parameterType, intAddr)
                : Convert.ChangeType(intAddr, parameterType, CultureInfo.InvariantCulture);
            return Convert.ToInt32(openMethod.Invoke(_manager, new[] { convertedAddr }) ?? 0, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads image dimensions from the SDK, using 300 x 400 when the info type is missing or
        /// reports a non-positive size.
        /// </summary>
        private void LoadDeviceInfo(Assembly assembly)
        {
            Type infoType = GetSdkType(assembly, "SGFPMDeviceInfoParam", false);
            if (infoType == null)
            {
                _imageWidth = 300;
                _imageHeight = 400;
                return;
            }

            object info = Activator.CreateInstance(infoType);
            if (info == null)
            {
                throw new InvalidOperationException("SGFPMDeviceInfoParam konnte nicht erstellt werden.");
            }

            // The info object is the single argument; the dimensions are read back from it after a
            // successful call.
            ThrowIfError(InvokeInt("GetDeviceInfo", info), "GetDeviceInfo");
            _imageWidth = ReadIntMember(info, "ImageWidth", 300);
            _imageHeight = ReadIntMember(info, "ImageHeight", 400);
            if (_imageWidth <= 0 || _imageHeight <= 0)
            {
                _imageWidth = 300;
                _imageHeight = 400;
            }
        }

        /// <summary>
        /// Requests the SG400 template format only when the enum, that member and SetTemplateFormat
        /// all exist; otherwise the SDK default stays in effect.
        /// </summary>
        private void SetTemplateFormatIfAvailable(Assembly assembly)
        {
            Type formatType = GetSdkType(assembly, "SGFPMTemplateFormat", false);
            MethodInfo method = _managerType == null ? null : _managerType.GetMethod("SetTemplateFormat");
            if (formatType == null || method == null || !formatType.IsEnum)
            {
                return;
            }

            string sg400 = Enum.GetNames(formatType).FirstOrDefault(x => x.Equals("SG400", StringComparison.OrdinalIgnoreCase));
            if (sg400 == null)
            {
                return;
            }

            method.Invoke(_manager, new[] { Enum.Parse(formatType, sg400) });
        }

        /// <summary>
        /// Tries a four-parameter GetImageEx (image, timeout, 0, quality), then a three-parameter
        /// one, then GetImage with only the buffer; the SDK fills the image array in place.
        /// </summary>
        private int InvokeCapture(byte[] image, int minQuality)
        {
            MethodInfo method = _managerType.GetMethods().FirstOrDefault(x => x.Name == "GetImageEx" && x.GetParameters().Length == 4);
            if (method != null)
            {
                return Convert.ToInt32(method.Invoke(_manager, new object[] { image, DefaultTimeoutMilliseconds, 0, minQuality }) ?? 0, CultureInfo.InvariantCulture);
            }

            MethodInfo fallback = _managerType.GetMethods().FirstOrDefault(x => x.Name == "GetImageEx" && x.GetParameters().Length == 3);
            if (fallback != null)
            {
                return Convert.ToInt32(fallback.Invoke(_manager, new object[] { image, DefaultTimeoutMilliseconds, minQuality }) ?? 0, CultureInfo.InvariantCulture);
            }

            return InvokeInt("GetImage", image);
        }

        /// <summary>
        /// Returns 0 when the SDK has no four-parameter GetImageQuality; otherwise the quality
        /// comes back through the last argument slot.
        /// </summary>
        private int GetImageQuality(byte[] image)
        {
            MethodInfo method = _managerType.GetMethods().FirstOrDefault(x => x.Name == "GetImageQuality" && x.GetParameters().Length == 4);
            if (method == null)
            {
                return 0;
            }

            object[] args = { _imageWidth, _imageHeight, image, 0 };
            ThrowIfError(Convert.ToInt32(method.Invoke(_manager, args) ?? 0, CultureInfo.InvariantCulture), "GetImageQuality");
            return Convert.ToInt32(args[3] ?? 0, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The size comes back through the single argument; a non-positive value falls back to 400
        /// bytes.
        /// </summary>
        private int GetMaxTemplateSize()
        {
            MethodInfo method = FindMethod("GetMaxTemplateSize", 1);
            object[] args = { 0 };
            ThrowIfError(Convert.ToInt32(method.Invoke(_manager, args) ?? 0, CultureInfo.InvariantCulture), "GetMaxTemplateSize");
            int size = Convert.ToInt32(args[0] ?? 0, CultureInfo.InvariantCulture);
            return size > 0 ? size : 400;
        }

        /// <summary>
        /// Without the SDK method, or when it reports 0 or less, the full buffer length is kept, so
        /// CreateTemplate does no trimming.
        /// </summary>
        private int GetTemplateSize(byte[] template)
        {
            MethodInfo method = _managerType.GetMethods().FirstOrDefault(x => x.Name == "GetTemplateSize" && x.GetParameters().Length == 2);
            if (method == null)
            {
                return template.Length;
            }

            object[] args = { template, 0 };
            ThrowIfError(Convert.ToInt32(method.Invoke(_manager, args) ?? 0, CultureInfo.InvariantCulture), "GetTemplateSize");
            int size = Convert.ToInt32(args[1] ?? template.Length, CultureInfo.InvariantCulture);
            return size > 0 ? size : template.Length;
        }

        /// <summary>
        /// Picks the first public method with this name and argument count; overloads of equal
        /// count are not told apart by parameter type.
        /// </summary>
        private int InvokeInt(string methodName, params object[] args)
        {
            MethodInfo method = FindMethod(methodName, args.Length);
            return Convert.ToInt32(method.Invoke(_manager, args) ?? 0, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns null instead of throwing when the method is missing, so optional calls such as
        /// CloseDevice can be skipped.
        /// </summary>
        private object TryInvoke(string methodName, params object[] args)
        {
            MethodInfo method = _managerType == null ? null : _managerType.GetMethods().FirstOrDefault(x => x.Name == methodName && x.GetParameters().Length == args.Length);
            return method == null ? null : method.Invoke(_manager, args);
        }

        private MethodInfo FindMethod(string methodName, int parameterCount)
        {
            MethodInfo method = _managerType == null ? null : _managerType.GetMethods().FirstOrDefault(x => x.Name == methodName && x.GetParameters().Length == parameterCount);
            if (method == null)
            {
                throw new MissingMethodException("SecuGen SDK-Methode nicht gefunden.", methodName);
            }

            return method;
        }

        /// <summary>
        /// Scans the enum's own member order, so the first member matching any preferred name wins;
        /// with no enum type the fallback is returned as a plain boxed int.
        /// </summary>
        private static object CreateEnumValue(Type enumType, IEnumerable<string> preferredNames, int fallbackValue)
        {
            if (enumType == null || !enumType.IsEnum)
            {
                return fallbackValue;
            }

            List<string> preferred = preferredNames.ToList();
            string name = Enum.GetNames(enumType).FirstOrDefault(x => preferred.Any(y => x.Equals(y, StringComparison.OrdinalIgnoreCase)));
            return name == null ? Enum.ToObject(enumType, fallbackValue) : Enum.Parse(enumType, name);
        }

        /// <summary>
        /// Looks for a public property first, then a public field; a missing member or null value
        /// yields the fallback.
        /// </summary>
        private static int ReadIntMember(object instance, string memberName, int fallback)
        {
            Type type = instance.GetType();
            PropertyInfo property = type.GetProperty(memberName);
            if (property != null)
            {
                object value = property.GetValue(instance, null);
                return value == null ? fallback : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }

            FieldInfo field = type.GetField(memberName);
            if (field != null)
            {
                object value = field.GetValue(instance);
                return value == null ? fallback : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }

            return fallback;
        }

        /// <summary>
        /// A read-only property falls through to the field lookup; if neither is writable the value
        /// is dropped.
        /// </summary>
        private static void WriteIntMember(object instance, string memberName, int value)
        {
            Type type = instance.GetType();
            PropertyInfo property = type.GetProperty(memberName);
            if (property != null && property.CanWrite)
            {
                property.SetValue(instance, ConvertIntForMember(value, property.PropertyType), null);
                return;
            }

            FieldInfo field = type.GetField(memberName);
            if (field != null)
            {
                field.SetValue(instance, ConvertIntForMember(value, field.FieldType));
            }
        }

        /// <summary>
        /// Enum members get the value via Enum.ToObject; other types go through Convert.ChangeType,
        /// which throws when the value does not fit.
        /// </summary>
        private static object ConvertIntForMember(int value, Type targetType)
        {
            return targetType.IsEnum ? Enum.ToObject(targetType, value) : Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
        }

        private static bool ContainsOrdinalIgnoreCase(string value, string searchText)
        {
            return value != null && searchText != null && value.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Any nonzero code, negative included, throws with the operation name so the caller sees
        /// which SDK step failed.
        /// </summary>
        private static void ThrowIfError(int errorCode, string operation)
        {
            if (errorCode == 0)
            {
                return;
            }

            throw new InvalidOperationException("SecuGen SDK-Fehler bei " + operation + ": Code " + errorCode.ToString(CultureInfo.InvariantCulture) + ".");
        }


        /// <summary>
        /// Windows-only native import; the return value is ignored by PrepareNativeDllResolution.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);
    }
}
