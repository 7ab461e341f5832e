/*
 * Decides whether a path may serve as a storage location. It rejects device, alias, stream and
 * short-name spellings, reparse points and existing files, and any location that overlaps a
 * protected system, program or install directory. A candidate is resolved to a canonical path
 * first. Its longest existing prefix is opened by handle to get its final path, and the missing
 * tail is appended verbatim. Protected roots are resolved the same way and are cached alongside
 * local-host lookups. Results carry a failure kind, a limited-access flag and a lazily built
 * diagnostic string. The diagnostic names the stage, component, Win32 code, input kind and current
 * identity.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace MeldaRix.StorageCenter.Common.Security
{
	public static class StorageLocationSecurityPolicy
	{
		private const string StorageCenterRegistryKey = @"SOFTWARE\MeldaRix\StorageCenter";
		private const uint FileReadAttributes = 0x80;
		private const uint FileShareRead = 0x00000001;
		private const uint FileShareWrite = 0x00000002;
		private const uint FileShareDelete = 0x00000004;
		private const uint OpenExisting = 3;
		private const uint FileFlagBackupSemantics = 0x02000000;
		private const int FinalPathBufferLength = 32768;
		private const int ErrorAccessDenied = 5;
		private const int ErrorBufferOverflow = 111;
		/// <summary>
		/// Both caches below are constructed with this 60-second lifetime and a case-insensitive
		/// key comparer, so "SERVER" and "server" share one entry.
		/// </summary>
		private static readonly TimeSpan LookupCacheLifetime = TimeSpan.FromSeconds(60);
		/// <summary>
		/// Caches, per host name, whether a UNC server refers to this machine.
		/// </summary>
		private static readonly StaleTolerantCache<string, bool> LocalServerCache =
			new StaleTolerantCache<string, bool>(LookupCacheLifetime, StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Caches each protected root's canonical path; a null value stands for a root that could
		/// not be resolved.
		/// </summary>
		private static readonly StaleTolerantCache<string, string?> ProtectedRootCache =
			new StaleTolerantCache<string, string?>(LookupCacheLifetime, StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Matches 8.3 short-name segments such as "PROGRA~1" or "DOCUME~2.TXT": one to six non-dot
		/// characters, a tilde, digits and an optional extension of one to three non-dot
		/// characters.
		/// </summary>
		private static readonly Regex ShortNamePattern = new Regex(
			@"^[^.]{1,6}~[0-9]+(\.[^.]{1,3})?$",
			RegexOptions.Compiled);

		/// <summary>
		/// Outcome of a single attribute lookup in Probe; reparse points are reported apart from
		/// directories so the walk can refuse them.
		/// </summary>
		private enum ProbeKind
		{
			Directory,
			ReparsePoint,
			File,
			NotFound,
			AccessDenied,
			Error
		}

		/// <summary>
		/// Used only in GetFinalPath, where FILE_FLAG_BACKUP_SEMANTICS lets the call open a
		/// directory, and read-attributes access is all that is requested.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern SafeFileHandle CreateFile(
			string fileName,
			uint desiredAccess,
			uint shareMode,
			nint securityAttributes,
			uint creationDisposition,
			uint flagsAndAttributes,
			nint templateFile);

		/// <summary>
		/// With flags 0 this returns the normalized path with a DOS volume name, usually carrying a
		/// \\?\ or \\?\UNC\ prefix that GetFinalPath strips.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern uint GetFinalPathNameByHandle(
			SafeFileHandle file,
			StringBuilder filePath,
			int filePathLength,
			uint flags);

		/// <summary>
		/// Checks the candidate against the default protected roots. Socket and network-information
		/// errors are caught only here, because host lookups during UNC mapping can raise them and
		/// the inner overload does not catch them.
		/// </summary>
		public static StorageLocationValidationResult Validate(string candidate)
		{
			try
			{
				return Validate(candidate, GetProtectedRoots());
			}
			catch (IOException exception)
			{
				return UnableToResolve("validate", exception);
			}
			catch (UnauthorizedAccessException exception)
			{
				return UnableToResolve("validate", exception);
			}
			catch (SecurityException exception)
			{
				return UnableToResolve("validate", exception);
			}
			catch (NetworkInformationException exception)
			{
				return UnableToResolve("validate", exception);
			}
			catch (SocketException exception)
			{
				return UnableToResolve("validate", exception);
			}
		}

		/// <summary>
		/// Converts a failed validation into UnauthorizedAccessException; when a diagnostic is
		/// present it travels as the inner exception's message, prefixed with
		/// "StorageLocationValidation: ".
		/// </summary>
		public static void EnsureValidForWrite(string candidate)
		{
			var validation = ValidateForWrite(candidate);
			if (!validation.IsValid)
			{
				throw string.IsNullOrEmpty(validation.Diagnostic)
					? new UnauthorizedAccessException(validation.Message)
					: new UnauthorizedAccessException(
						validation.Message,
						new InvalidOperationException("StorageLocationValidation: " + validation.Diagnostic));
			}
		}

		public static StorageLocationValidationResult ValidateForWrite(string candidate)
		{
			return Validate(candidate);
		}

		/// <summary>
		/// Validates only the textual policy. It performs no filesystem I/O and therefore does not
		/// promise that a configured root exists, is available, or can be created later.
		/// </summary>
		public static StorageLocationValidationResult ValidateSyntax(string candidate)
		{
			if (string.IsNullOrWhiteSpace(candidate))
			{
				return StorageLocationValidationResult.Fail(StorageLocationValidationFailure.Empty);
			}

			try
			{
				var normalized = candidate.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
				var prefix = NormalizeWindowsPrefix(normalized);
				// Applies the same prefix, alias-segment and stream checks as ResolveCandidate,
				// but without mapping local shares or touching the disk.
				if (prefix is null
					|| ContainsWindowsAliasSegment(prefix)
					|| ContainsAlternateDataStream(prefix))
				{
					return StorageLocationValidationResult.Fail(StorageLocationValidationFailure.UnsupportedPath);
				}

				if (!Path.IsPathRooted(prefix))
				{
					return StorageLocationValidationResult.Fail(StorageLocationValidationFailure.InvalidPath);
				}

				// The result is discarded; the call runs only for the ArgumentException,
				// NotSupportedException and PathTooLongException it throws on malformed paths.
				Path.GetFullPath(prefix);
				// No filesystem access happened, so the result is never marked limited.
				return StorageLocationValidationResult.Success(false);
			}
			catch (ArgumentException)
			{
				return StorageLocationValidationResult.Fail(StorageLocationValidationFailure.InvalidPath);
			}
			catch (NotSupportedException)
			{
				return StorageLocationValidationResult.Fail(StorageLocationValidationFailure.UnsupportedPath);
			}
			catch (PathTooLongException)
			{
				return StorageLocationValidationResult.Fail(StorageLocationValidationFailure.InvalidPath);
			}
		}

		/// <summary>
		/// Resolves the deepest existing ancestor and opens that exact directory/volume handle.
		/// The returned canonical path includes literal missing components verbatim as forward edges;
		/// therefore a lower-protected-root match cannot be hidden behind a non-existent component.
		/// </summary>
		public static StorageLocationValidationResult Validate(string candidate, IEnumerable<string> protectedRoots)
		{
			if (string.IsNullOrWhiteSpace(candidate))
			{
				return StorageLocationValidationResult.Fail(StorageLocationValidationFailure.Empty);
			}

			var inputCandidate = candidate!;

			try
			{
				// The candidate is resolved before any protected root, so a bad candidate fails
				// without resolving roots.
				var resolution = ResolveCandidate(inputCandidate);
				if (resolution.Failure != StorageLocationValidationFailure.None)
				{
					return StorageLocationValidationResult.Fail(resolution.Failure, resolution.Diagnostic);
				}

				foreach (var root in protectedRoots.Where(root => !string.IsNullOrWhiteSpace(root)))
				{
					var canonicalProtectedRoot = ResolveProtectedRoot(root);
					// If any protected root cannot be resolved, the whole validation fails rather
					// than skipping that root.
					if (canonicalProtectedRoot is null)
					{
						return StorageLocationValidationResult.Fail(
							StorageLocationValidationFailure.UnableToResolve,
							BuildDiagnostic("protectedRoot", root, 0, null, false));
					}

					// Both paths are canonical here, so a match also catches a candidate that
					// contains a protected root, not only one inside it.
					if (PathsOverlap(resolution.Path, canonicalProtectedRoot))
					{
						return StorageLocationValidationResult.Fail(
							StorageLocationValidationFailure.ProtectedPathOverlap);
					}
				}

				return StorageLocationValidationResult.Success(resolution.LimitedAccess, resolution.Diagnostic);
			}
			catch (ArgumentException)
			{
				return StorageLocationValidationResult.Fail(StorageLocationValidationFailure.InvalidPath);
			}
			catch (NotSupportedException)
			{
				return StorageLocationValidationResult.Fail(StorageLocationValidationFailure.UnsupportedPath);
			}
			catch (PathTooLongException)
			{
				return StorageLocationValidationResult.Fail(StorageLocationValidationFailure.InvalidPath);
			}
			catch (IOException exception)
			{
				return UnableToResolve("resolve", exception);
			}
			catch (UnauthorizedAccessException exception)
			{
				return UnableToResolve("resolve", exception);
			}
			catch (SecurityException exception)
			{
				return UnableToResolve("resolve", exception);
			}
		}

		public static IReadOnlyCollection<string> GetProtectedRoots()
		{
			// The case-insensitive set removes duplicates, for example when System and Windows
			// resolve to related folders or when both registry views hold the same install path.
			var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			AddRoot(roots, Environment.GetFolderPath(Environment.SpecialFolder.Windows));
			AddRoot(roots, Environment.GetFolderPath(Environment.SpecialFolder.System));
			AddRoot(roots, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
			AddRoot(roots, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
			AddRoot(roots, AppContext.BaseDirectory);

			var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			AddRoot(roots, Path.Combine(programData, "MeldaRix"));

			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				// On 64-bit Windows both registry views are read, so install locations written by
				// 32-bit and 64-bit installers are both protected.
				var views = Environment.Is64BitOperatingSystem
					? new[] { RegistryView.Registry64, RegistryView.Registry32 }
					: new[] { RegistryView.Registry32 };

				foreach (var view in views)
				{
					AddRegistryRoots(roots, view);
				}
			}

			return roots.ToArray();
		}

		public static bool PathsOverlap(string first, string second)
		{
			// Trailing separators are removed first so "C:\Data\" and "C:\Data" compare equal; the
			// check runs both ways because either path may contain the other.
			var left = TrimEndingSeparators(first);
			var right = TrimEndingSeparators(second);
			return IsSameOrDescendant(left, right, StringComparison.OrdinalIgnoreCase)
				|| IsSameOrDescendant(right, left, StringComparison.OrdinalIgnoreCase);
		}

		private static void AddRegistryRoots(ISet<string> roots, RegistryView view)
		{
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				return;
			}

			using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
			// The key is opened read-only; when it is absent this view contributes no roots.
			using var key = localMachine.OpenSubKey(StorageCenterRegistryKey, false);
			if (key is null)
			{
				return;
			}

			// The "as string" casts turn non-string registry values into null, which AddRoot
			// ignores.
			AddRoot(roots, key.GetValue("InstallLocation") as string);
			AddRoot(roots, key.GetValue("InstallPath") as string);
		}

		private static void AddRoot(ISet<string> roots, string? path)
		{
			// Blank or missing values are dropped so they can never become a root that matches
			// everything.
			if (path is null || string.IsNullOrWhiteSpace(path))
			{
				return;
			}

			roots.Add(path);
		}

		/// <summary>
		/// Internal result of resolving a candidate: a failure kind, or the canonical path plus a
		/// limited-access flag and a deferred diagnostic.
		/// </summary>
		internal sealed class CandidateResolution
		{
			private CandidateResolution(
				StorageLocationValidationFailure failure,
				string? path,
				bool limitedAccess,
				Func<string>? diagnostic)
			{
				Failure = failure;
				Path = path;
				LimitedAccess = limitedAccess;
				Diagnostic = diagnostic;
			}

			public StorageLocationValidationFailure Failure { get; }
			public string? Path { get; }
			public bool LimitedAccess { get; }
			/// <summary>
			/// Kept as a delegate so the identity lookup and string formatting run only when
			/// someone reads the diagnostic.
			/// </summary>
			public Func<string>? Diagnostic { get; }

			public static CandidateResolution Fail(
				StorageLocationValidationFailure failure,
				Func<string>? diagnostic = null)
			{
				return new CandidateResolution(failure, null, false, diagnostic);
			}

			public static CandidateResolution Success(
				string path,
				bool limitedAccess,
				Func<string> diagnostic)
			{
				return new CandidateResolution(
					StorageLocationValidationFailure.None,
					path,
					limitedAccess,
					diagnostic);
			}
		}

		private static CandidateResolution ResolveCandidate(string candidate)
		{
			var normalized = candidate.Replace(
				Path.AltDirectorySeparatorChar,
				Path.DirectorySeparatorChar);
			var prefix = NormalizeWindowsPrefix(normalized);
			if (prefix is null)
			{
				return CandidateResolution.Fail(StorageLocationValidationFailure.UnsupportedPath);
			}

			if (ContainsWindowsAliasSegment(prefix))
			{
				return CandidateResolution.Fail(StorageLocationValidationFailure.UnsupportedPath);
			}

			if (!Path.IsPathRooted(prefix))
			{
				return CandidateResolution.Fail(StorageLocationValidationFailure.InvalidPath);
			}

			// Recorded before mapping, because a local share may be rewritten into a drive path
			// below while the input still counts as UNC.
			var uncSyntax = prefix.StartsWith(@"\\", StringComparison.Ordinal);
			var resolvedUnc = ResolveLocalUncPath(prefix);
			if (resolvedUnc is null)
			{
				return CandidateResolution.Fail(
					StorageLocationValidationFailure.UnableToResolve,
					BuildDiagnostic("localShare", prefix, 0, "LocalShare", false));
			}

			// "LocalPath" for non-UNC input, "RemoteUnc" when mapping left the path unchanged, and
			// "LocalShare" when a share on this machine was replaced by its local directory.
			var inputKind = !uncSyntax ? "LocalPath" :
				string.Equals(resolvedUnc, prefix, StringComparison.Ordinal) ? "RemoteUnc" : "LocalShare";
			prefix = resolvedUnc;

			// Checked after mapping, so a share's local path is tested as well as the original
			// text.
			if (ContainsAlternateDataStream(prefix))
			{
				return CandidateResolution.Fail(StorageLocationValidationFailure.UnsupportedPath);
			}

			// Path.GetFullPath collapses "." and ".." segments before the walk; GetPathRoot then
			// yields "C:\" or "\\server\share".
			var fullPath = TrimEndingSeparators(Path.GetFullPath(prefix));
			var pathRoot = Path.GetPathRoot(fullPath);
			if (string.IsNullOrWhiteSpace(pathRoot))
			{
				return CandidateResolution.Fail(StorageLocationValidationFailure.InvalidPath);
			}

			// Only UNC-spelled input may continue past access-denied components; local paths fail
			// on them.
			return ResolveExistingPath(fullPath, pathRoot, uncSyntax, inputKind);
		}

		internal static CandidateResolution ResolveExistingPath(
			string fullPath,
			string pathRoot,
			bool allowLimitedAccess,
			string inputKind)
		{
			// Segments below the root, for example ["Data","Music"] for "C:\Data\Music".
			var remainder = fullPath.Substring(pathRoot.Length)
				.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
					StringSplitOptions.RemoveEmptyEntries);
			// Holds only the prefixes that were confirmed as directories, each paired with how
			// many remainder segments it covers; the root covers zero.
			var existing = new List<(int SegmentCountFromBase, string Path)>
			{
				(0, pathRoot)
			};
			// Starts as "nothing missing" and drops to the index of the first segment that does
			// not exist.
			var missingTailCount = remainder.Length;
			var limitedAccess = false;
			Func<string>? limitedAccessDiagnostic = null;
			// The root must be a directory or reparse point, except for UNC input, where a denied
			// root is allowed but marked limited.
			var rootProbe = Probe(pathRoot);
			if (rootProbe.Kind == ProbeKind.AccessDenied && allowLimitedAccess)
			{
				limitedAccess = true;
				limitedAccessDiagnostic = BuildDiagnostic(
					"probe", pathRoot, rootProbe.Win32Error, inputKind, true);
			}
			else if (rootProbe.Kind != ProbeKind.Directory && rootProbe.Kind != ProbeKind.ReparsePoint)
			{
				return CandidateResolution.Fail(
					StorageLocationValidationFailure.UnableToResolve,
					BuildDiagnostic("probe", pathRoot, rootProbe.Win32Error, inputKind, false));
			}

			var accumulatedPath = pathRoot;
			for (var i = 0; i < remainder.Length; i++)
			{
				accumulatedPath = Path.Combine(accumulatedPath, remainder[i]);
				var probe = Probe(accumulatedPath);
				// Everything from this segment on is treated as a tail that does not exist yet and
				// is appended verbatim later.
				if (probe.Kind == ProbeKind.NotFound)
				{
					missingTailCount = i;
					break;
				}

				if (probe.Kind == ProbeKind.Directory)
				{
					existing.Add((i + 1, accumulatedPath));
				}
				else if (probe.Kind == ProbeKind.ReparsePoint)
				{
					return CandidateResolution.Fail(StorageLocationValidationFailure.ReparsePoint);
				}
				else if (probe.Kind == ProbeKind.File)
				{
					// A non-existent tail may be created; an existing file is not a valid location.
					return CandidateResolution.Fail(StorageLocationValidationFailure.InvalidPath);
				}
				else if (probe.Kind == ProbeKind.AccessDenied && allowLimitedAccess)
				{
					// A denied segment is not added to existing, so final-path resolution never
					// starts there, but probing continues to deeper segments.
					limitedAccess = true;
					limitedAccessDiagnostic ??= BuildDiagnostic(
						"probe", accumulatedPath, probe.Win32Error, inputKind, true);
				}
				else
				{
					return CandidateResolution.Fail(
						StorageLocationValidationFailure.UnableToResolve,
						BuildDiagnostic("probe", accumulatedPath, probe.Win32Error, inputKind, false));
				}
			}

			// GetFinalPathNameByHandle receives a handle, not a child-open path. Try the deepest
			// verified directory first, then its ancestors if a parent grant permits final-path
			// resolution after a child open would be denied. Non-access failures remain hard errors.
			string? finalPath = null;
			int existingPrefixCount = 0;
			// Tries the deepest confirmed directory first and falls back toward the root only
			// while access is denied.
			for (var i = existing.Count - 1; i >= 0; i--)
			{
				finalPath = GetFinalPath(existing[i].Path, out var finalPathError);
				if (finalPath is not null)
				{
					existingPrefixCount = existing[i].SegmentCountFromBase;
					break;
				}

				// Any error other than access denied, or any denial on non-UNC input, ends
				// validation.
				if (!allowLimitedAccess || finalPathError != ErrorAccessDenied)
				{
					return CandidateResolution.Fail(
						StorageLocationValidationFailure.UnableToResolve,
						BuildDiagnostic("finalPath", existing[i].Path, finalPathError, inputKind, false));
				}

				limitedAccess = true;
				limitedAccessDiagnostic ??= BuildDiagnostic(
					"finalPath", existing[i].Path, finalPathError, inputKind, true);
				// If even the root cannot be opened, its full path stands in as the final path and
				// all remainder segments are carried verbatim.
				if (i == 0)
				{
					finalPath = TrimEndingSeparators(Path.GetFullPath(existing[0].Path));
					existingPrefixCount = 0;
				}
			}

			// These are segments that exist but lie below the resolved prefix. Example: remainder
			// [a,b,c,d] with d missing (missingTailCount 3) and the final path found only for a
			// (prefix 1) gives traversed [b,c] and then appends d.
			var traversedExisting = remainder.Skip(existingPrefixCount)
				.Take(Math.Max(0, missingTailCount - existingPrefixCount))
				.ToList();
			// Traversed segments were never canonicalized by a handle, so a short name among them
			// could alias a protected long name; such input is refused.
			if (traversedExisting.Any(IsShortNameSegment))
			{
				return CandidateResolution.Fail(
					StorageLocationValidationFailure.UnsupportedPath,
					limitedAccessDiagnostic);
			}

			var resolved = finalPath!;
			// Rebuilds the path as final prefix + traversed segments + missing tail, preserving
			// the original segment order.
			foreach (var segment in traversedExisting.Concat(remainder.Skip(missingTailCount)))
			{
				resolved = Path.Combine(resolved, segment);
			}

			// The result is marked limited whenever some existing segments were taken as written
			// rather than resolved.
			return CandidateResolution.Success(
				TrimEndingSeparators(Path.GetFullPath(resolved)),
				limitedAccess || traversedExisting.Count > 0,
				limitedAccessDiagnostic!);
		}

		/// <summary>
		/// Maps File.GetAttributes onto ProbeKind, checking the reparse flag first so junctions and
		/// symbolic links to directories are not reported as plain directories.
		/// </summary>
		private static (ProbeKind Kind, int Win32Error) Probe(string path)
		{
			try
			{
				var attributes = File.GetAttributes(path);
				if ((attributes & FileAttributes.ReparsePoint) != 0)
				{
					return (ProbeKind.ReparsePoint, 0);
				}

				return (attributes & FileAttributes.Directory) != 0
					? (ProbeKind.Directory, 0)
					: (ProbeKind.File, 0);
			}
			catch (FileNotFoundException)
			{
				// The codes 2 and 3 returned here are the Win32 not-found values for a file and a
				// path, kept for diagnostics.
				return (ProbeKind.NotFound, 2);
			}
			catch (DirectoryNotFoundException)
			{
				return (ProbeKind.NotFound, 3);
			}
			catch (UnauthorizedAccessException)
			{
				return (ProbeKind.AccessDenied, ErrorAccessDenied);
			}
			catch (IOException exception)
			{
				// The low 16 bits of an HRESULT built from a Win32 error are that error code, so a
				// denial raised as a plain IOException is still classified as access denied.
				var win32Error = exception.HResult & 0xFFFF;
				return (win32Error == ErrorAccessDenied ? ProbeKind.AccessDenied : ProbeKind.Error,
					win32Error);
			}
		}

		private static bool IsShortNameSegment(string segment)
		{
			return ShortNamePattern.IsMatch(segment);
		}

		private static StorageLocationValidationResult UnableToResolve(
			string stage,
			Exception exception)
		{
			// Used for exceptions caught outside the walk; the message records the stage,
			// exception type, HRESULT and the identity the process runs under.
			return StorageLocationValidationResult.Fail(
				StorageLocationValidationFailure.UnableToResolve,
				() => $"stage={stage}; exception={exception.GetType().Name}; " +
					$"hresult=0x{exception.HResult:X8}; identity={GetCurrentIdentityName()}; " +
					$"message={exception.Message}");
		}

		private static Func<string>? BuildDiagnostic(
			string stage,
			string? component,
			int code,
			string? inputKind,
			bool limited)
		{
			// Each field is captured now but formatted only when the delegate runs; missing
			// component or input kind values print as "-".
			return () => $"stage={stage}; component={component ?? "-"}; code={code}; " +
				$"identity={GetCurrentIdentityName()}; input={inputKind ?? "-"}; limited={limited}";
		}

		/// <summary>
		/// Any failure to read the Windows identity, including on other platforms, yields "unknown"
		/// so that building a diagnostic never throws.
		/// </summary>
		private static string GetCurrentIdentityName()
		{
			try
			{
				using var identity = WindowsIdentity.GetCurrent();
				return identity.Name;
			}
			catch (Exception)
			{
				return "unknown";
			}
		}

		private static string? ResolveLocalUncPath(string path)
		{
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				return path;
			}

			// Legacy device prefixes are not UNC locations; leave the input unchanged.
			if (!path.StartsWith(@"\\", StringComparison.Ordinal) ||
				path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
			{
				return path;
			}

			// path is \\server\share[\remaining\path].
			var unc = path.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
			// A server with no share, such as "\\server", cannot be mapped and is reported as
			// unresolvable.
			if (unc.Length < 2)
			{
				return null;
			}

			// Only a host that refers to this machine is mapped to the local path behind its share.
			if (!IsLocalServer(unc[0].Trim('[', ']')))
			{
				return path;
			}

			// Administrative shares such as "d$" map straight to the drive root "D:\"; other names
			// are looked up in the server's share registry.
			var share = unc[1];
			string? localRoot = null;
			if (share.Length == 2 && share[1] == '$' && char.IsLetter(share[0]))
			{
				localRoot = $"{char.ToUpperInvariant(share[0])}:\\";
			}
			else
			{
				var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
				using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
				using var shares = localMachine.OpenSubKey(
					@"SYSTEM\CurrentControlSet\Services\LanmanServer\Shares", false);
				// Each share's registry value is a string array; only the entry that begins with
				// "Path=" gives the local directory.
				var descriptor = (shares?.GetValue(share) as string[])?
					.FirstOrDefault(value => value.StartsWith("Path=", StringComparison.OrdinalIgnoreCase));
				if (descriptor is not null)
				{
					// Environment variables in the stored path are expanded before it is used.
					localRoot = Environment.ExpandEnvironmentVariables(descriptor.Substring("Path=".Length));
				}
			}
			// A local share that cannot be mapped to a rooted local path fails, instead of being
			// treated as a remote location.
			if (string.IsNullOrWhiteSpace(localRoot) || !Path.IsPathRooted(localRoot))
			{
				return null;
			}

			// For example, "\\localhost\c$\Data\Music" splits into [localhost, c$, Data, Music]
			// and becomes "C:\Data\Music".
			return unc.Length == 2
				? localRoot
				: Path.Combine(new[] { localRoot }.Concat(unc.Skip(2)).ToArray());
		}

		private static bool IsLocalServer(string server)
		{
			// Delegates to the cache with ComputeIsLocalServer as the computation; the remaining
			// two delegates are handed to StaleTolerantCache unchanged.
			return LocalServerCache.Get(
				server,
				ComputeIsLocalServer,
				_ => true,
				ex => ex is SocketException or NetworkInformationException);
		}

		private static bool ComputeIsLocalServer(string server)
		{
			// Name matches are cheapest and are tried first; loopback IP literals come next, and
			// the interface enumeration and DNS lookup run last.
			if (string.Equals(server, "localhost", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(server, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(server, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			if (IPAddress.TryParse(server, out var parsedAddress) && IPAddress.IsLoopback(parsedAddress))
			{
				return true;
			}

			var localAddresses = NetworkInterface.GetAllNetworkInterfaces()
				.SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
				.Select(unicastAddress => unicastAddress.Address)
				.ToArray();
			// A server counts as local if it is written as one of this machine's unicast
			// addresses, or if any address it resolves to is one of them.
			return localAddresses.Any(localAddress =>
					string.Equals(localAddress.ToString(), server, StringComparison.OrdinalIgnoreCase))
				|| Dns.GetHostAddresses(server).Any(resolvedAddress =>
					localAddresses.Any(localAddress => localAddress.Equals(resolvedAddress)));
		}

		private static string? ResolveProtectedRoot(string protectedRoot)
		{
			// Resolves each root at most once per cache lifetime instead of on every validation.
			return ProtectedRootCache.Get(
				protectedRoot,
				ComputeProtectedRoot,
				resolved => resolved is not null,
				_ => false);
		}

		private static string? ComputeProtectedRoot(string protectedRoot)
		{
			// Roots use the same prefix normalization as candidates, so both sides of the overlap
			// test share one canonical form.
			var normalized = NormalizeWindowsPrefix(protectedRoot);
			if (normalized is null || !Path.IsPathRooted(normalized))
			{
				return null;
			}

			var fullPath = TrimEndingSeparators(Path.GetFullPath(normalized));
			var pathRoot = Path.GetPathRoot(fullPath);
			if (string.IsNullOrWhiteSpace(pathRoot))
			{
				return null;
			}

			// A protected root need not exist; its deepest existing ancestor is resolved and the
			// missing segments are appended, as with candidates.
			var existingPrefix = FindExistingDirectory(
				fullPath,
				pathRoot!,
				out var missingSegments,
				out var hasFileComponent);
			// A root that passes through an existing file cannot be resolved, and the caller then
			// fails validation.
			if (existingPrefix is null || hasFileComponent)
			{
				return null;
			}

			// Resolving by handle means a root reached through a junction is compared in its final
			// location.
			var existingRoot = GetFinalPath(existingPrefix);
			if (existingRoot is null)
			{
				return null;
			}

			var resolved = existingRoot;
			foreach (var segment in missingSegments)
			{
				resolved = Path.Combine(resolved, segment);
			}

			return TrimEndingSeparators(Path.GetFullPath(resolved));
		}

		internal static string? NormalizeWindowsPrefix(string path)
		{
			// Device namespaces, GLOBALROOT, volume GUID paths and pipes have no supported drive
			// or UNC form.
			if (path.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase)
				|| path.StartsWith(@"\\?\GLOBALROOT", StringComparison.OrdinalIgnoreCase)
				|| path.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase)
				|| path.StartsWith(@"\\?\PIPE\", StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}

			// "\\?\UNC\server\share" becomes "\\server\share".
			if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
			{
				return @"\\" + path.Substring(8);
			}

			// Only "\\?\X:\..." is accepted here; "\\?\C:" without a separator, or any non-drive
			// form, is rejected.
			if (path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
			{
				var localPath = path.Substring(4);
				if (localPath.Length < 3
					|| !char.IsLetter(localPath[0])
					|| localPath[1] != ':'
					|| !IsDirectorySeparator(localPath[2]))
				{
					return null;
				}

				return localPath;
			}

			return path;
		}

		private static bool ContainsAlternateDataStream(string path)
		{
			// Windows alternate data streams are spelled filename:stream[:$DATA] on NTFS.
			// The drive separator is intentionally not treated as a stream.
			var prefixLength = path.StartsWith(@"\\", StringComparison.Ordinal) ? 2 : 2;
			return path.IndexOf(':', prefixLength) >= prefixLength;
		}

		private static bool ContainsWindowsAliasSegment(string path)
		{
			var segments = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
			// For UNC input the first segment is the server name, which is skipped.
			var firstContentSegment = path.StartsWith(@"\\", StringComparison.Ordinal) ? 1 : 0;
			for (var i = firstContentSegment; i < segments.Length; i++)
			{
				var segment = segments[i];
				// Dot segments are left for Path.GetFullPath to collapse.
				if (segment == "." || segment == "..")
				{
					continue;
				}

				// Windows drops trailing dots and spaces from names, so "data." would reach
				// "data"; such segments are refused.
				if (segment.EndsWith(".", StringComparison.Ordinal) ||
					segment.EndsWith(" ", StringComparison.Ordinal))
				{
					return true;
				}

				// Reserved names stay reserved with any extension or trailing spaces, so "NUL.txt"
				// and "CON .log" both reduce to device names.
				var name = segment.Split('.')[0].TrimEnd(' ');
				if (IsReservedDeviceName(name))
				{
					return true;
				}
			}

			return false;
		}

		internal static bool IsReservedDeviceName(string name)
		{
			if (string.Equals(name, "CON", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(name, "PRN", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(name, "AUX", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(name, "NUL", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(name, "CONIN$", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(name, "CONOUT$", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			// Only four-character names are checked here, so "COM10" is an ordinary name while
			// "LPT3" is reserved.
			if (name.Length != 4 || (!name.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
				&& !name.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)))
			{
				return false;
			}

			var suffix = name[3];
			// The superscript digits one, two and three also name devices, as in "COM¹".
			return (suffix >= '1' && suffix <= '9') || suffix == '\u00B2' || suffix == '\u00B3'
				|| suffix == '\u00B9';
		}

		/// <summary>
		/// Walks the path one segment at a time from its root and reports whether any existing
		/// segment carries the reparse-point attribute.
		/// </summary>
		internal static bool HasReparsePointComponent(string fullPath, string pathRoot)
		{
			var accumulatedPath = pathRoot;
			foreach (var segment in fullPath.Substring(pathRoot.Length).Split(
				new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
				StringSplitOptions.RemoveEmptyEntries))
			{
				// Only not-found errors are absorbed; other exceptions from File.GetAttributes
				// reach the caller.
				accumulatedPath = Path.Combine(accumulatedPath, segment);
				FileAttributes attributes;
				try
				{
					attributes = File.GetAttributes(accumulatedPath);
				}
				catch (FileNotFoundException)
				{
					// A nonexistent later component cannot contain a junction yet.
					continue;
				}
				catch (DirectoryNotFoundException)
				{
					continue;
				}

				if ((attributes & FileAttributes.ReparsePoint) != 0)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Climbs from fullPath toward the root until an existing directory is found, collecting
		/// the skipped names in order.
		/// </summary>
		private static string? FindExistingDirectory(
			string fullPath,
			string pathRoot,
			out IReadOnlyList<string> missingSegments,
			out bool hasFileComponent)
		{
			var missing = new List<string>();
			var current = fullPath;
			while (!Directory.Exists(current))
			{
				// An existing file anywhere on the climb makes the path unusable as a directory
				// location.
				if (File.Exists(current))
				{
					missingSegments = Array.Empty<string>();
					hasFileComponent = true;
					return null;
				}

				var parent = Path.GetDirectoryName(current);
				// Reaching the top without finding any directory ends the search with no result.
				if (string.IsNullOrWhiteSpace(parent) || string.Equals(parent, current, StringComparison.OrdinalIgnoreCase))
				{
					missingSegments = Array.Empty<string>();
					hasFileComponent = false;
					return null;
				}

				// Inserting at the front keeps the collected names in top-down order, so
				// "C:\A\B\C" with only "C:\A" present yields [B, C].
				missing.Insert(0, Path.GetFileName(current));
				current = parent!;
			}

			// The directory found must still lie within the original root.
			if (!IsSameOrDescendant(current, pathRoot, StringComparison.OrdinalIgnoreCase))
			{
				missingSegments = Array.Empty<string>();
				hasFileComponent = false;
				return null;
			}

			missingSegments = missing;
			hasFileComponent = false;
			return current;
		}

		private static string? GetFinalPath(string path)
		{
			return GetFinalPath(path, out _);
		}

		private static string? GetFinalPath(string path, out int win32Error)
		{
			// Defaults to 0 so that a success reports no error.
			win32Error = 0;
			// Off Windows there is no final-path handle call; symbolic links were already refused while walking the
			// path, so an existing directory's final path is its full path.
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				if (!Directory.Exists(path))
				{
					win32Error = 3;
					return null;
				}

				return TrimEndingSeparators(Path.GetFullPath(path));
			}

			// Opening the directory itself by handle means the final path reflects any links,
			// junctions or short names along the way.
			using var directoryHandle = CreateFile(
				path,
				FileReadAttributes,
				FileShareRead | FileShareWrite | FileShareDelete,
				IntPtr.Zero,
				OpenExisting,
				FileFlagBackupSemantics,
				IntPtr.Zero);

			if (directoryHandle.IsInvalid)
			{
				win32Error = Marshal.GetLastWin32Error();
				return null;
			}

			var builder = new StringBuilder(FinalPathBufferLength);
			var length = GetFinalPathNameByHandle(directoryHandle, builder, builder.Capacity, 0);
			// A return of zero is a failure; a return equal to or above the capacity gives the
			// buffer size needed, and is recorded as buffer overflow.
			if (length == 0 || length >= builder.Capacity)
			{
				win32Error = length == 0 ? Marshal.GetLastWin32Error() : ErrorBufferOverflow;
				return null;
			}

			var result = builder.ToString();
			// Strips the extended-length prefixes so results compare in the same form as
			// NormalizeWindowsPrefix output.
			if (result.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
			{
				return @"\\" + result.Substring(8);
			}

			return result.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase)
				? result.Substring(4)
				: result;
		}

		internal static bool IsSameOrDescendant(
			string path,
			string root,
			StringComparison comparison = StringComparison.OrdinalIgnoreCase)
		{
			// Equal paths overlap; otherwise the root plus a separator must prefix the path.
			if (string.Equals(path, root, comparison))
			{
				return true;
			}

			// Adding the separator keeps "C:\WindowsApps" from counting as inside "C:\Windows",
			// while a root such as "C:\" is used as it is.
			var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
				? root
				: root + Path.DirectorySeparatorChar;
			return path.StartsWith(rootWithSeparator, comparison);
		}

		internal static string TrimEndingSeparators(string path)
		{
			// The root portion is kept intact: "C:\" would trim to "C:", which is shorter than the
			// root, so "C:\" is returned, while "C:\Data\\" becomes "C:\Data".
			var rootSeparators = Path.GetPathRoot(path) ?? string.Empty;

			var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			if (trimmed.Length >= rootSeparators.Length)
			{
				return trimmed;
			}

			return rootSeparators;
		}

		private static bool IsDirectorySeparator(char character)
		{
			return character == Path.DirectorySeparatorChar || character == Path.AltDirectorySeparatorChar;
		}
	}
}
