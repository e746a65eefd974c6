using System;
using System.Threading.Tasks;

using LordeRen.CommandSystem;
using LordeRen.Configuration;
using LordeRen.Utilities;

using LorroRo.Logging;
using LorroRo.Versioning;

using static LordeRen.Utilities.SelectionScreen;

namespace LordeRen.ShellCommands;

/// <summary>Represents a command that shows version info and manages updates.</summary>
[RegisterCommand(ShellType.UNIVERSAL)]
public sealed class VersionCommand : Command
{
	private const string _dev_env_update_warning = "You appear to be running in a development environment, meaning you will not receive updates by default!\n"
												 + "You can enable update via the config, or by passing --allow-local-updates, but doing so is generally\n"
												 + "considered a bad idea, unless you're testing the updater.";

	public override string Name { get; } = "version";
	public override string Description { get; } = "Show build info and manage update preferences.";

	protected override string Remarks { get; } = "By default, this command displays the current LordeRen\n"
											   + "version along with other build information, but it can also\n"
											   + "be used to check for updates, along with changing the update\n"
											   + "branch and .NET runtime type.";

	private static Logger _logger => Entrypoint.Logger;
	private static Configuration.LordeRenConfig _config => Entrypoint.Config;

	/// <summary>
	/// Updates are blocked only in local mode, and only when local updates have not been allowed as
	/// well.
	/// </summary>
	private static bool _updates_allowed => !_config.UseLocalMode() || _config.LocalUpdatesAllowed();

	public VersionCommand(string args, ShellType shell) : base(args, shell)
	{
		// Each long flag also has a single-letter short form: u, b and r.
		Arguments = [
			new CommandFlag("update", "Check for any new LordeRen updates, and restart\n"
									+ "LordeRen if any are found. Cannot be used with\n"
									+ "any other flags/options.", 'u'),
			new CommandFlag("switch-update-branch", "Interactively select a new update/release branch.", 'b'),
			new CommandFlag("switch-runtime-type", "Interactively switch between embedded .NET runtime and\n"
												 + "runtime dependent LordeRen builds.", 'r'),
		];
	}

	/// <summary>
	/// These are bit flags, so options combine. For example, -b -r gives 6, and both parts run in
	/// order, branch first and then runtime. -u together with anything else is rejected earlier.
	/// </summary>
	[Flags]
	private enum Operation : byte
	{
		INFO_ONLY		= 0,
		UPDATE_CHECK	= 1 << 0,
		SWITCH_BRANCH	= 1 << 1,
		SWITCH_RUNTIME	= 1 << 2
	}

	private enum BranchChoice
	{
		STABLE = 0,
		PREVIEW = 1,
		CANCEL = 2
	}

	private enum RuntimeChoice
	{
		EMBEDDED = 0,
		DEPENDENT = 1,
		CANCEL = 2
	}

	private enum UpdateNow
	{
		YES = 0,
		NO = 1
	}

	private enum ApplyRuntimeChoice
	{
		NOW = 0,
		NEXT_LAUNCH = 1,
		NEXT_UPDATE = 2
	}

	protected override async Task OnExecute(CommandOutput output)
	{
		Operation ops = Operation.INFO_ONLY;

		if (GetFlag("update"))
			ops |= Operation.UPDATE_CHECK;

		if (GetFlag("switch-update-branch"))
			ops |= Operation.SWITCH_BRANCH;

		if (GetFlag("switch-runtime-type"))
			ops |= Operation.SWITCH_RUNTIME;

		// No options/switches, just write some info
		if (ops == Operation.INFO_ONLY)
		{
			// With no options, only the build info and the two update settings are printed, and
			// the config is never changed.
			await output.WriteLine($"""
								   {UserFriendlyStrings.BuildInfo}
								   Runtime Preference:    {_config.DotnetRuntimeType}
								   Release/Update Branch: {_config.UpdateBranch}
								   """);
			return;
		}

		if (ops.HasFlag(Operation.UPDATE_CHECK))
		{
			// The update check has to be the only option. For example, -u -b gives ops 3, which is
			// not 1, so it throws here before any update work starts.
			if (ops != Operation.UPDATE_CHECK)
			{
				throw new InvalidSyntaxException("The '--update' flag cannot be used with other flags/arguments!");
			}
			
			if (!_updates_allowed)
			{
				// With auto-flush off, the warning and error lines below are not flushed
				// automatically as they are written.
				output.AutoFlushConfiguration = CommandOutput.AutoFlush.NEVER;

				await _logger.LogAsync("WARN", "Updates are disabled!");
				await output.WriteLine("ERROR: Updates are disabled!");
				await output.WriteLine(_dev_env_update_warning);

				return;
			}

			await output.WriteLine("Checking for updates...");

			await(output.UseLoadingSpinner());
			PreviewVersion? version = Entrypoint.LordeRenVersion;
			PreviewVersion? newVersion = await Updater.GetLatestClientVersion();

			// Any difference counts as a new version, not only a higher one. A different latest
			// version on the configured branch also requests a reload, and the reload happens only
			// after the command returns.
			if (version != newVersion)
			{
				LordeRenShell.RequestReload();

				await _logger.LogAsync("INFO", $"Found new version: {newVersion}");
			}
			else
			{
				await output.WriteLine("No updates found.");
			}

			return;
		}

		// Output written so far is flushed before the interactive selection screens below are
		// shown.
		await output.ForceFlush(true);

		if (ops.HasFlag(Operation.SWITCH_BRANCH))
		{
			// The update branch (also known as the release branch) controls what LordeRen updates
			// you want to receive. There are currently two different update branches:
			//
			// Stable (Recommended):
			// The latest full release of the LordeRen client, as you would download from the website.
			// These builds should've (hopefully) gone through a decent amount of testing, and are less
			// likely to contain major, unexpected bugs. Important bug fixes will be backported to the
			// stable branch as required.
			//
			// Preview:
			// Bleeding edge builds that have been released for public testing. Contains all the latest
			// features, bug fixes, and improvements, but at an increased risk of new bugs/regressions.
			// Preview builds may contain incomplete features, and are not indicative of the final release.
			// USE AT YOUR OWN RISK. Be sure to give feedback and report any issues you encounter!

			BranchChoice branchChoice = (BranchChoice) Show($"""
								The update branch (also known as the release branch) controls what LordeRen updates
								you want to receive. There are currently two different update branches:

								Stable (Recommended):
								The latest full release of the LordeRen client, as you would download from the website.
								These builds should've (hopefully) gone through a decent amount of testing, and are less
								likely to contain major, unexpected bugs. Important bug fixes will be backported to the
								stable branch as required.

								Preview:
								Bleeding edge builds that have been released for public testing. Contains all the latest
								features, bug fixes, and improvements, but at an increased risk of new bugs/regressions.
								Preview builds may contain incomplete features, and are not indicative of the final release.
								USE AT YOUR OWN RISK. Be sure to give feedback and report any issues you encounter!

								Current Branch: {_config.UpdateBranch}{_dev_env_branch_warning}
								""", settings => settings.Title = "Select Update Branch", "Stable", "Preview", "Cancel");
			
			// nothing should go wrong, but just in case we default to the current branch if we somehow get an invalid choice
			LordeRenReleaseBranch oldBranch = _config.UpdateBranch;
			// Cancel, and any index outside the three options, maps back to the current branch. It
			// then counts as "no switch", so nothing is saved.
			LordeRenReleaseBranch newBranch = branchChoice switch {
				BranchChoice.STABLE  => LordeRenReleaseBranch.STABLE,
				BranchChoice.PREVIEW => LordeRenReleaseBranch.PREVIEW,
				_					 => oldBranch
			};

			// Picking the branch already in use skips the save, the message and the network
			// request below.
			bool switchedBranches = newBranch != oldBranch;

			// only save/notify user if the branch is different
			if (switchedBranches)
			{
				await _logger.LogAsync("INFO", $"Switching update/release branch to: {newBranch}");
				await Configuration.ConfigHelper.ModifyAndSaveConfig(cfg => cfg with { UpdateBranch = newBranch });
				LordeRenShell.MessageQueue.Enqueue($"Switched update branch to: {newBranch}");
			}

			// not really required since with no update branch switch the update check will just be inconclusive anyway
			// but it does save one internet request, so if it is eventually deemed necessary then we can just remove this
			if (switchedBranches && _updates_allowed)
			{
				// check if the version changed since they switched branches
				PreviewVersion? version = Entrypoint.LordeRenVersion;
				await output.UseLoadingSpinner();
				PreviewVersion? newBranchVersion = await Updater.GetLatestClientVersion();
				await output.HideLoadingSpinner();

				// As with the update check, any difference between the running and the latest
				// version offers the restart.
				if (version != newBranchVersion)
				{
					await _logger.LogAsync("INFO", $"Found new version: {newBranchVersion}");

					UpdateNow updateNow = (UpdateNow) Show($"""
						The {newBranch} branch has a different latest version than the current branch.

						The new version will be automatically installed the next time LordeRen starts.
						Optionally, you can choose to restart now to install the update.
						""", settings => settings.Title = "Found New Version", "Restart Now", "Later");

					switch (updateNow)
					{
						// The casts rely on Show returning the option index, so "Restart Now" is 0
						// (YES) and "Later" is 1 (NO).
						case UpdateNow.YES:
							await _logger.LogAsync("INFO", $"User chose to install the update.");
							LordeRenShell.RequestReload();
							break;
						
						case UpdateNow.NO:
						default:
							await _logger.LogAsync("INFO", $"User declined installing the new version.");
							break;
					}
				}
			}
		}

		if (ops.HasFlag(Operation.SWITCH_RUNTIME))
		{
			// LordeRen requires the open source Microsoft .NET Runtime to function.
			// You may choose how the .NET Runtime should be managed for your installation:
			//
			// Embedded Runtime (Recommended):
			// The .NET runtime and its libraries are included in the LordeRen installation,
			// meaning you don't need to manually install .NET to run LordeRen. It's important
			// to note that this will substantially increase the size of the installation (>50MB),
			// which will also cause extended update times, especially on slower internet connections.
			// 
			// Runtime Dependent:
			// LordeRen will use the system's .NET installation. This requires you to manually install
			// the correct .NET runtime version (currently {Entrypoint.DotnetMajorVersion}), otherwise LordeRen will fail to launch.
			// If you're a developer who already has the .NET Runtime/SDK installed, this option may be
			// better for you, although you will need to manually update .NET whenever LordeRen switches
			// to a new major .NET release. (You will be notified before such an update is installed.)

			// we need to check these separately cause we can't use `goto` here
			bool isCurrentAuto = false;

			// The current preference is copied locally so that the automatic value can be shown as
			// the running build's type without changing the config.
			Configuration.DotnetRuntimePreference currentPref = _config.DotnetRuntimeType;
			if (currentPref == Configuration.DotnetRuntimePreference.CURRENT_BUILD)
			{
				currentPref = Entrypoint.IsEmbeddedRuntime ? Configuration.DotnetRuntimePreference.EMBEDDED_RUNTIME : Configuration.DotnetRuntimePreference.RUNTIME_DEPENDENT;
				isCurrentAuto = true;
			}

			int runtimeChoice = Show($"""
							LordeRen requires the open source Microsoft .NET Runtime to function.
							You may choose how the .NET Runtime should be managed for your installation:

							Embedded Runtime (Recommended):
							The .NET runtime and its libraries are included in the LordeRen installation,
							meaning you don't need to manually install .NET to run LordeRen. It's important
							to note that this will substantially increase the size of the installation (>50MB),
							which will also cause extended update times, especially on slower internet connections.

							Runtime Dependent:
							LordeRen will use the system's .NET installation. This requires you to manually install
							the correct .NET runtime version (currently {Entrypoint.DotnetMajorVersion}), otherwise LordeRen will fail to launch.
							If you're a developer who already has the .NET Runtime/SDK installed, this option may be
							better for you, although you will need to manually update .NET whenever LordeRen switches
							to a new major .NET release. (You will be notified before such an update is installed.)

							Current Runtime Preference: {currentPref}{_dev_env_runtime_warning}
							""", settings => settings.Title = "Select .NET Runtime Type", "Embedded Runtime", "Runtime Dependent", "Cancel");

			// Cancel maps to null, and null means nothing below is saved or prompted.
			Configuration.DotnetRuntimePreference? updatedPreference = runtimeChoice switch {
				(int) RuntimeChoice.EMBEDDED  => Configuration.DotnetRuntimePreference.EMBEDDED_RUNTIME,
				(int) RuntimeChoice.DEPENDENT => Configuration.DotnetRuntimePreference.RUNTIME_DEPENDENT,
				_ 							  => null
			};
			
			// the Entrypoint's startup process takes care of properly combining runtime/update branch with an "Auto" preference, so
			// this will work as expected (regularly updates on embedded runtime, and updates just the shell on system runtime)
			if (updatedPreference is not null && (updatedPreference != currentPref || isCurrentAuto))
			{
				await _logger.LogAsync("INFO", $"Switching .NET Runtime preference to: {updatedPreference}");
				await Configuration.ConfigHelper.ModifyAndSaveConfig(cfg => cfg with { DotnetRuntimeType = updatedPreference.Value });
				LordeRenShell.MessageQueue.Enqueue($"Switched .NET Runtime preference to: {updatedPreference}");
			}

			// This compares against the displayed preference, not the stored one. So going from
			// the automatic preference to the running build's type saves the choice but never asks
			// to restart. The prompt appears only when the runtime type really changes and the
			// updater is allowed to run.
			if (updatedPreference is not null && updatedPreference != currentPref && _updates_allowed)
			{
				int restartNow = Show($"""
									In order to switch runtime type, LordeRen must be reinstalled, which requires a restart.
									Don't worry, your settings and other user data won't be lost during the process.

									If you don't want to restart now, you can choose to either wait until the next time you
									start LordeRen, or stick with the current runtime preference until the next time LordeRen
									has to install an update anyway.
									""", settings => {
										settings.Title = "Switch Runtime Distribution";
										settings.TextWrapping = true;
									}, "Apply now and restart", "Apply on next launch", "Apply on next update");

				// The cast relies on Show returning the zero-based index of the chosen option. The
				// order "now", "next launch", "next update" must therefore match
				// ApplyRuntimeChoice 0, 1, 2.
				ApplyRuntimeChoice applyNow = (ApplyRuntimeChoice) restartNow;
				
				Configuration.AggressiveRuntimeSwitchingPreference currentSwitchingPreference = _config.AggressiveRuntimeSwitching;
				bool switchingPrefSet = currentSwitchingPreference != Configuration.AggressiveRuntimeSwitchingPreference.PROMPT;

				// For NOW and NEXT_LAUNCH, an existing non-PROMPT preference is kept as it is, and
				// only PROMPT is raised to ALWAYS. NEXT_UPDATE always forces NEVER, even when the
				// user had set ALWAYS before.
				Configuration.AggressiveRuntimeSwitchingPreference updatedSwitchingPreference = applyNow switch {
					ApplyRuntimeChoice.NOW =>
						switchingPrefSet ? currentSwitchingPreference : Configuration.AggressiveRuntimeSwitchingPreference.ALWAYS,
					ApplyRuntimeChoice.NEXT_LAUNCH =>
						switchingPrefSet ? currentSwitchingPreference : Configuration.AggressiveRuntimeSwitchingPreference.ALWAYS,
					ApplyRuntimeChoice.NEXT_UPDATE =>
						Configuration.AggressiveRuntimeSwitchingPreference.NEVER,
					_ => throw new Exception($"Unknown choice: {applyNow}")
				};

				// The config is written only when the switching preference actually differs, so an
				// unchanged choice causes no save.
				if (currentSwitchingPreference != updatedSwitchingPreference)
					await Configuration.ConfigHelper.ModifyAndSaveConfig(cfg => cfg with { AggressiveRuntimeSwitching = updatedSwitchingPreference });
				
				if (applyNow == ApplyRuntimeChoice.NOW)
				{
					await _logger.LogAsync("INFO", "User chose to restart to apply their runtime preference.");
					LordeRenShell.RequestReload();
				}
			}
		}
	}

	/// <summary>
	/// This is empty when updates are allowed, so the warning is appended to the branch screen only
	/// when the updater is disabled.
	/// </summary>
	private static string _dev_env_branch_warning => _updates_allowed ? string.Empty :
		$"\n\nIMPORTANT:\n"
	  + _dev_env_update_warning;

	/// <summary>
	/// This is empty when updates are allowed. Without the updater, a runtime switch would be saved
	/// but not applied, hence this extra warning on the runtime screen.
	/// </summary>
	private static string _dev_env_runtime_warning => _updates_allowed ? string.Empty :
		$"\n\nIMPORTANT:\n"
	  + "You appear to be running in a development environment, meaning you will not receive updates by default!\n"
	  + "The updater is required to switch between embedded runtime and runtime dependent builds.\n"
	  + "You can enable update via the config, or by passing --allow-local-updates, but doing so is\n"
	  + "generally considered a bad idea, unless you're testing the updater. It's recommended to just add\n"
	  + "either '--self-contained' or '--no-self-contained' to your build arguments to change runtime type.";

}
