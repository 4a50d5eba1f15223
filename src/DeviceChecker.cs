/*
 * Detects a rooted device in two ways: by starting the su command with redirected streams and
 * sending it exit 0, or by looking for su binaries at a fixed list of paths. A similar path scan
 * looks for jailbreak files. DeviceStatus reports only the Android path scan, as 1 for found and 0
 * otherwise, and each check logs its outcome to the Unity console.
 */
using UnityEngine;
using System.Diagnostics;
using System.IO;
using System;

public class DeviceChecker {
	public static bool AndroRootAvailable()
	{
		const string SU = "su";
		Process process = null;
		// Any exception while starting or talking to su counts as no root. Reaching the return
		// means the process started and exited; a nonzero exit code is logged as an error but
		// still yields true.
		try
		{
			process = Process.Start(new ProcessStartInfo(SU) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
			writeCommandToConsole(process,"exit 0");
			process.WaitForExit();
			var exitCode = process.ExitCode;
			if(exitCode != 0){
				UnityEngine.Debug.LogError("Root check result with exit command " + exitCode);
			}
			UnityEngine.Debug.Log("AndroRoot Available");
			return true;
		}
		catch (Exception)
		{
			UnityEngine.Debug.Log("Su is not available");
		}
		finally
		{
			if (process != null)
			{
				process.Dispose();
			}
		}
		UnityEngine.Debug.Log("AndroRoot Not Available");
		return false;
	}

	/// <summary>
	/// Output is read to the end after writing the command.
	/// </summary>
	private static string writeCommandToConsole(Process proc, string command)
	{
		// The newline submits the command, and ReadToEnd then blocks until the process closes its
		// output, which the exit command brings about.
		proc.StandardInput.Write(command + "\n");

		return proc.StandardOutput.ReadToEnd();
	}

	private static bool AndroidRootFound() {
		string[] knownPaths = {"/system/app/Superuser.apk", "/sbin/su", "/system/bin/su", "/system/xbin/su", "/data/local/xbin/su", "/data/local/bin/su", "/system/sd/xbin/su", "/system/bin/failsafe/su", "/data/local/su"};
		
		int i = 0;
		
		bool found = false;
		
		// The loop stops at the first path that exists, so only that path is logged.
		for (i = 0; i < knownPaths.Length; i++) {
			if (File.Exists(knownPaths[i])) {
				found = true;
				UnityEngine.Debug.Log("Su command found at " + knownPaths[i]);
				break;
			}
		}
		
		if (found) {
			UnityEngine.Debug.Log("AndroidRoot Found");
		} else {
			UnityEngine.Debug.Log("AndroidRoot Not Found ");
		}
		return found;
	}

	private static bool CheckIOSJailbroken() {

		string[] knownPaths = {
			"/Applications/Cydia.app",
			"/private/var/lib/cydia",
			"/private/var/tmp/cydia.log",
			"/System/Library/LaunchDaemons/com.saurik.Cydia.Startup.plist",
			"/usr/libexec/sftp-server",
			"/usr/bin/sshd",
			"/usr/sbin/sshd",
			"/Applications/FakeCarrier.app",
			"/Applications/SBSettings.app",
			"/Applications/WinterBoard.app"
		};
		
		int i = 0;
		
		bool found = false;
		
		// This loop checks every path even after a match; the result is the same either way.
		for (i = 0; i < knownPaths.Length; i++) {
			if (File.Exists(knownPaths[i])) {
				found = true;
			}
		}
		return found;
	}
	
	/// <summary>
	/// Returns 1 when any listed su path exists and 0 otherwise.
	/// </summary>
	public static int DeviceStatus() {
		if(AndroidRootFound()) {
			return 1;
		}
		return 0;
	}
}
