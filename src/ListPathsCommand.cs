/*
 * Runs license operations against LicenseService<LicenseProduct> and LicenseData. OnExecute
 * activates a key or a trial, either online or through an offline request and response.
 * ParseArguments resets an active license, HandleArguments reports license status, SaveTrialCode
 * stores a trial code, and AddDefaultOptions writes the collected results as structured output.
 * Edition names are read once in the constructor and used both for help text and for checking a
 * requested edition. LicenseDetails is shared: HandleArguments fills the user and license id, and
 * AddDefaultOptions adds the result, errors and warnings, serializes it and clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine;
using TorbeRo.Base.CommandLine;
using TorbeRo.Client.SG.MBS;

public class ListPathsCommand : CommandBase
{
    /// <summary>
    /// Built once by the constructor. When it holds exactly one entry, the trial path can pick that
    /// edition without the edition option.
    /// </summary>
    private readonly IList<string> editionNames;
    private CommandOption emailOption;
    private CommandOption keyOption;
    private CommandOption trialOption;
    private CommandOption trialCodeOption;
    private CommandOption productTrialOption;
    private CommandOption editionOption;
    private CommandOption offlineRequestOption;
    private CommandOption offlineResponseOption;

    /// <summary>
    /// Output model for structured results. AddDefaultOptions clears it after each write, so values
    /// do not carry over into the next write.
    /// </summary>
    public LicenseInfo LicenseDetails = new LicenseInfo();

    public ListPathsCommand() {
        IList<ProductItem> availableEditions = LicenseProduct.A().B();
        editionNames = availableEditions.Select(edition => GetProductName(edition)).ToList();
    }

    public CommandOption CreateCommandWord() {
        var licenseOption = new CommandOption(Localization.StringTable.MJ(), Localization.StringTable.Mj());
        return licenseOption;
    }

    protected override string GetCommandName() {
        return Localization.StringTable.MK();
    }

    protected override void InitializeCommand() {
        emailOption = new CommandOption(Localization.StringTable.BJ(), Localization.StringTable.Mk());
        emailOption.GetAliases().Add(Localization.StringTable.ML());
        base.GetOutputWriter().Add(emailOption);

        keyOption = new CommandOption(Localization.StringTable.Ml(), Localization.StringTable.MM());
        keyOption.GetAliases().Add(Localization.StringTable.Mm());
        base.GetOutputWriter().Add(keyOption);

        trialOption = new CommandOption(Localization.StringTable.MN(), Localization.StringTable.Mn());
        trialOption.GetAliases().Add(Localization.StringTable.MO());
        base.GetOutputWriter().Add(trialOption);
        
        trialCodeOption = new CommandOption(Localization.StringTable.Mo(), Localization.StringTable.MP());
        base.GetOutputWriter().Add(trialCodeOption);

        productTrialOption = new CommandOption(Localization.StringTable.CachedString397(), Localization.StringTable.Mp());
        productTrialOption.GetAliases().Add(Localization.StringTable.MQ());
        base.GetOutputWriter().Add(productTrialOption);

        // The help text lists every edition name, joined with the separator returned by Bh().
        editionOption = new CommandOption(Localization.StringTable.Mq(), Localization.StringTable.MR(), string.Join(Localization.StringTable.Bh(), editionNames));
        base.GetOutputWriter().Add(editionOption);

        offlineRequestOption = new CommandOption(Localization.StringTable.Mr(), string.Format(Localization.StringTable.MS(), EngineSettings.SupportEmail), true);
        offlineRequestOption.GetAliases().Add(Localization.StringTable.Ms());
        base.GetOutputWriter().Add(offlineRequestOption);

        offlineResponseOption = new CommandOption(Localization.StringTable.CachedString414(), Localization.StringTable.MT());
        offlineResponseOption.GetAliases().Add(Localization.StringTable.Mt());
        base.GetOutputWriter().Add(offlineResponseOption);

        base.InitializeCommand();
    }

    /// <summary>
    /// Two exclusive branches: a trial when either trial option is given, otherwise key activation.
    /// Within each branch, an offline request wins over an offline response, which wins over online
    /// activation. Every failure writes an error, flushes and returns.
    /// </summary>
    protected override void OnExecute() {
        // A trial needs at least an email or a trial code.
        if (trialOption.IsSpecified() || productTrialOption.IsSpecified()) {
            if (!emailOption.IsSpecified() && !trialCodeOption.IsSpecified()) {
                MessageLog.WriteError(Localization.StringTable.MU(), new string[0]);
                FlushOutput();
                return;
            }
        }

        // A supplied email is rejected when LicenseService<LicenseProduct>.A returns false, before
        // any license state is read or changed.
        if (emailOption.IsSpecified() && !LicenseService<LicenseProduct>.A(emailOption.GetValue())) {
            MessageLog.WriteError(Localization.StringTable.Mu(), new string[0]);
            FlushOutput();
            return;
        }

        if (trialOption.IsSpecified() || productTrialOption.IsSpecified()) {
            // A trial is refused while a license is already active.
            if (LicenseService<LicenseProduct>.IsLicensed()) {
                MessageLog.WriteError(Localization.StringTable.MV(), new string[0]);
                FlushOutput();
                return;
            }

            LicensedProduct edition = null;

            // Edition choice for a plain trial. With exactly one edition and no edition option,
            // that edition is used. With the option, its value is validated and then matched
            // against hK(). With zero or several editions and no option, it is an error; for
            // example, editionNames ["a", "b"] and no option reach the final else.
            if (trialOption.IsSpecified()) {
                if (editionNames.Count == 1 && !editionOption.IsSpecified()) {
                    edition = ((LicenseDetails)LicenseService<LicenseProduct>.Instance()).hK().FirstOrDefault(MatchesOnlyEdition);
                }
                else if (editionOption.IsSpecified()) {
                    // Contains is an exact comparison against the lowercased value, so a name
                    // passes only if editionNames holds it in that lowercase form.
                    if (!editionNames.Contains(editionOption.GetValue().ToLowerInvariant())) {
                        MessageLog.WriteError(Localization.StringTable.MW(), new[] { editionOption.GetValue() });
                        FlushOutput();
                        return;
                    }

                    edition = ((LicenseDetails)LicenseService<LicenseProduct>.Instance()).hK().FirstOrDefault(MatchesRequestedEdition);
                }
                else {
                    MessageLog.WriteError(Localization.StringTable.Mv(), new string[0]);
                    FlushOutput();
                    return;
                }
            }
            else {
                // A product trial does not use the edition list. It wraps the value from hj() in a
                // new ProductItem, so edition is not null on this path.
                edition = new ProductItem();
                edition.A(((LicenseDetails)LicenseService<LicenseProduct>.Instance()).hj());
            }

            // Null can reach here only on the plain-trial path, when no entry from hK() satisfies
            // the chosen predicate.
            if (edition == null) {
                MessageLog.WriteError(Localization.StringTable.MW(), new[] { editionOption.GetValue() });
                FlushOutput();
                return;
            }

            // An absent trial code becomes an empty string, which is passed to the offline request
            // and the online calls.
            var trialCode = trialCodeOption.IsSpecified() ? trialCodeOption.GetValue() : string.Empty;

            // Nothing is activated here. The text built by B from email, edition, key,
            // product-trial flag and trial code is printed for the user to send to the support
            // address.
            if (offlineRequestOption.IsSpecified()) {
                WriteMessage(Resources.strOfflineRequest);
                LicenseProduct product = LicenseProduct.A();
                var request = new OfflineRequest();
                request.A(emailOption.GetValue());
                request.B(edition.A());
                request.a(keyOption.GetValue());
                request.A(productTrialOption.IsSpecified());
                request.b(trialCode);
                var message = ((LicenseDetails)product).B(request);
                WriteFormatted(Resources.strPleaseSendTheFollowingTo, new object[] { EngineSettings.SupportEmail });
                WriteMessage(message);
                return;
            }
            else if (offlineResponseOption.IsSpecified()) {
                WriteMessage(Resources.strOfflineActivation);
                // An empty response value is rejected before the activator is called.
                if (string.IsNullOrEmpty(offlineResponseOption.GetValue())) {
                    MessageLog.WriteError(Localization.StringTable.Mw(), new[] { offlineResponseOption.Name });
                    FlushOutput();
                    return;
                }

                string errorMessage;
                var isActivated = ((ILicenseActivator)LicenseProduct.A()).A(emailOption.GetValue(), keyOption.GetValue(), offlineResponseOption.GetValue(), out errorMessage);

                if (isActivated) {
                    WriteMessage(Resources.strTtrialLicenseHasBeenActivated);
                    FlushOutput();
                    return;
                }


                // When the activator gives no reason, a generic message that includes the support
                // address is used instead.
                if (string.IsNullOrEmpty(errorMessage)) {
                    errorMessage = string.Format(Localization.StringTable.MX(), EngineSettings.SupportEmail);
                }

                MessageLog.WriteError(errorMessage, new string[0]);
                FlushOutput();
                return;
            }
            else {
                WriteMessage(trialOption.IsSpecified() ? Resources.strRequestingTrial : Localization.StringTable.Mx());
                // The proxy is applied before contacting the license service.
                EngineSettings.Instance.Proxer.ApplyProxy();

                // A product trial goes through an ActivationRequest. After the call, request.C()
                // is written as an error on failure or as a message on success.
                if (productTrialOption.IsSpecified()) {
                    var request = new ActivationRequest();
                    request.A(emailOption.GetValue());
                    request.C(trialCode);
                    request.a(((LicenseDetails)LicenseService<LicenseProduct>.Instance()).hj());
                    request.a(true);
                    request.A(true);

                    var licenseTrialResult = LicenseService<LicenseProduct>.Instance().A(request);

                    if (!licenseTrialResult) {
                        MessageLog.WriteError(request.C(), new string[0]);
                        FlushOutput();
                    }
                    else {
                        WriteMessage(request.C());
                    }

                    return;
                }

                string errorMessage;
                DateTime? trialExpirationDate;

                // Plain trial activation passes the chosen edition, an empty key and the trial
                // code.
                var licenseTrialGenerated = LicenseService<LicenseProduct>.Instance().Activate(emailOption.GetValue(), edition.A(), string.Empty, true, out errorMessage, out trialExpirationDate, trialCode);

                if (!licenseTrialGenerated) {
                    MessageLog.WriteError(errorMessage, new string[0]);
                    FlushOutput();
                    return;
                }

                // A true result from Activate is not enough: the state read back must be
                // TrialLicense. Any other state, including TimeTrialLicense, is reported as an
                // error.
                var restoredLicenseType = ((LicenseDetails)LicenseService<LicenseProduct>.Instance()).LicenseCheckResult();

                if (restoredLicenseType == TrialState.TrialLicense) {
                    WriteMessage(Resources.strTtrialLicenseHasBeenActivated);
                }
                else {
                    MessageLog.WriteError(Localization.StringTable.MY(), new[] { EngineSettings.SupportEmail });
                    FlushOutput();
                    return;
                }
            }
        }
        else {
            // Key activation requires, in this order, no active license, a supplied email, and a
            // true result from LicenseService<LicenseProduct>.c().
            if (keyOption.IsSpecified()) {
                if (LicenseService<LicenseProduct>.IsLicensed()) {
                    MessageLog.WriteError(Localization.StringTable.MV(), new string[0]);
                    FlushOutput();
                    return;
                }

                if (!emailOption.IsSpecified()) {
                    MessageLog.WriteError(Localization.StringTable.My(), new string[0]);
                    FlushOutput();
                    return;
                }

                if (!LicenseService<LicenseProduct>.c()) {
                    MessageLog.WriteError(Localization.StringTable.MZ(), new string[0]);
                    FlushOutput();
                    return;
                }

                // Email and key are assigned before any activation step, so LicenseData.Instance
                // holds them whatever the outcome.
                LicenseData.Instance.UserEmail = emailOption.GetValue();
                LicenseData.Instance.ActivateKey = keyOption.GetValue();

                if (offlineRequestOption.IsSpecified()) {
                    WriteMessage(Resources.strOfflineRequest);

                    LicenseProduct product = LicenseProduct.A();
                    var request = new OfflineRequest();
                    request.A(emailOption.GetValue());
                    // Unlike the trial request, this offline request carries only the email and
                    // the key.
                    request.a(keyOption.GetValue());

                    var message = ((LicenseDetails)product).B(request);
                    WriteFormatted(Resources.strPleaseSendTheFollowingTo, new object[] { EngineSettings.SupportEmail });
                    WriteMessage(message);

                    return;
                }

                if (offlineResponseOption.IsSpecified()) {
                    WriteMessage(Resources.strOfflineActivation);

                    if (string.IsNullOrEmpty(offlineResponseOption.GetValue())) {
                        MessageLog.WriteError(Localization.StringTable.Mw(), new[] { offlineResponseOption.Name });
                        FlushOutput();
                        return;
                    }

                    string errorMessage;
                    var isActivated = ((ILicenseActivator)LicenseProduct.A()).A(emailOption.GetValue(), keyOption.GetValue(), offlineResponseOption.GetValue(), out errorMessage);

                    if (isActivated) {
                        WriteMessage(Resources.strLicenseSuccessfullyActivated);
                        return;
                    }


                    // Without a reason from the activator, the generic message is written with the
                    // support address as its argument.
                    if (string.IsNullOrEmpty(errorMessage)) {
                        MessageLog.WriteError(Localization.StringTable.MX(), new[] { EngineSettings.SupportEmail });
                    }
                    else {
                        MessageLog.WriteError(errorMessage, new string[0]);
                    }

                    FlushOutput();
                    return;
                }

                WriteMessage(Resources.strActivatingLicense);
                string activateError;

                // Online key activation; on failure, activateError carries the reason shown to the
                // user.
                bool licenseActivated = LicenseService<LicenseProduct>.A(emailOption.GetValue(), keyOption.GetValue(), out activateError);
                if (licenseActivated) {
                    WriteMessage(Resources.strLicenseSuccessfullyActivated);
                }
                else {
                    MessageLog.WriteError(activateError, new string[0]);
                    FlushOutput();
                }
            }
            else {
                // Neither a trial option nor a key was given.
                MessageLog.WriteError(Localization.StringTable.Mz(), new string[0]);
                FlushOutput();
            }
        }
    }

    /// <summary>
    /// Resets the current license. Because it is declared with new, it hides the base
    /// ParseArguments only for calls made through a ListPathsCommand reference. Steps: build help,
    /// parse, show help if asked, require an active license, report status when no command is
    /// selected, then apply the proxy and call Reset.
    /// </summary>
    public new void ParseArguments(string[] parameters) {
        base.GetOutputWriter().SetDescription(Localization.StringTable.Mh() + Environment.NewLine);

        base.GetOutputWriter().Add(GetCommandOption());

        AddHelpOption(Localization.StringTable.mA());
        base.GetOutputWriter().SetRequiredList(false);

        if (!base.ParseArguments(parameters)) {
            FlushOutput();
            return;
        }

        if (HelpOption.IsSpecified()) {
            WriteOutput(base.GetOutputWriter().GetHelpText());
            return;
        }

        if (!LicenseService<LicenseProduct>.IsLicensed()) {
            MessageLog.WriteError(Localization.StringTable.MI(), new string[0]);
            FlushOutput();
            return;
        }

        if (!IsCommandSelected()) {
            // string.Empty.Split() yields an array holding one empty string. When HandleArguments
            // takes its status-report path, the joined text is therefore empty and no error line
            // is written.
            HandleArguments(string.Empty.Split());
        }

        WriteMessage(Resources.strResettingLicense);
        EngineSettings.Instance.Proxer.ApplyProxy();
        var resetLicense = LicenseService<LicenseProduct>.Reset();

        var errCode = resetLicense;

        // UNKNOWN_ERROR is reported as a successful reset, the same as OK. Every other result
        // prints and logs the failure text with the support address.
        if (errCode == ResetResult.OK || errCode == ResetResult.UNKNOWN_ERROR) {
            WriteMessage(Resources.strLicenseSuccesfullyResetted);
            return;
        }

        WriteFormatted(Localization.StringTable.Mi(), new object[] { EngineSettings.SupportEmail });
        MessageLog.WriteError(Localization.StringTable.Mi(), new[] { EngineSettings.SupportEmail });
        FlushOutput();
    }

    /// <summary>
    /// Reports license state. When EditionInfo.ad() holds, it parses its own options, checks the
    /// license through LicenseApi with the user and password from EngineSettings, fills
    /// LicenseDetails and emits it through AddDefaultOptions. Otherwise it prints any parameters as
    /// an error and then describes the local license.
    /// </summary>
    public new void HandleArguments(string[] parameters) {
        if (EditionInfo.ad()) {
            base.GetOutputWriter().SetDescription(Localization.StringTable.Me() + Environment.NewLine);

            base.GetOutputWriter().Add(GetCommandOption());

            AddHelpOption(Localization.StringTable.ma());

            var userOption = new CommandOption(Localization.StringTable.bJ(), Localization.StringTable.ME());

            base.GetOutputWriter().Add(userOption);

            base.AddDefaultOptions();
            base.GetOutputWriter().SetRequiredList(false);

            if (!base.ParseArguments(parameters)) {
                FlushOutput();
                return;
            }

            // When base.HandleArguments returns true, only the help text is written.
            if (base.HandleArguments(parameters)) {
                WriteOutput(base.GetOutputWriter().GetHelpText());
                return;
            }

            try {
                string user = EngineSettings.Instance.MBSUser;
                string ps = EngineSettings.Instance.MBSPassword;

                // User is stored before the check, so LicenseDetails has it even when CheckLicense
                // throws; Id is set only after a response arrives.
                LicenseDetails.User = user;

                CheckLicenseResponse response = LicenseApi.CheckLicense(user, ps);

                WriteMessage(Localization.StringTable.MF() + user);

                WriteMessage(Localization.StringTable.Mf() + response.LicenseId);

                LicenseDetails.Id = response.LicenseId;

                AddDefaultOptions();
            }
            catch (Exception ex) {
                // Failures are logged with the whole exception but shown to the user with only its
                // message.
                Log.ErrorFormat(Localization.StringTable.MG(), (object)ex);
                MessageLog.WriteError(string.Format(Localization.StringTable.MG(), ex.Message), new string[0]);
                FlushOutput();
            }

            return;
        }

        // Parameters are joined with the Cy() separator and shown both as a message and as an
        // error. For example, ["x", "y"] gives one line containing both values.
        string error = string.Join(Localization.StringTable.Cy(), parameters);

        if (!string.IsNullOrEmpty(error)) {
            WriteMessage(error);
            MessageLog.WriteError(error, new string[0]);
        }

        if (LicenseService<LicenseProduct>.IsLicensed()) {
            WriteFormatted(Resources.strLicensedTo, new object[] { LicenseData.Instance.UserEmail });
            WriteFormatted(Resources.strLicenseKey, new object[] { LicenseData.Instance.ActivateKey });
            DateTime? trialExpirationDate = LicenseService<LicenseProduct>.MaintenanceExpiryDate();

            // The expiry date and the resale notice appear only when a maintenance expiry date
            // exists.
            if (trialExpirationDate != null) {
                WriteFormatted(Resources.strLicenseExpiresOn, new object[] { LicenseService<LicenseProduct>.MaintenanceExpiryDate().Value.ToLongDateString() });
                WriteMessage(Resources.strLicenseNotForResell);
            }
        }
        else {
            // Unlicensed states are checked in order: restore-only, then freeware, then trial
            // state. The first match decides the output.
            if (LicenseApi.IsRestoreOnly()) {
                WriteMessage(Resources.strRestoreOnlyMode);
                return;
            }

            if (LicenseService<LicenseProduct>.IsFreeware()) {
                WriteMessage(Resources.strFreewareMode);
                return;
            }

            TrialState type = ((LicenseDetails)LicenseService<LicenseProduct>.Instance()).LicenseCheckResult();
            switch (type) {
                case TrialState.TrialLicense:
                case TrialState.TimeTrialLicense:
                    // Both trial kinds print the maintenance expiry date as the trial end.
                    WriteFormatted(Resources.strTrialVersionExpiresOn, new object[] { LicenseService<LicenseProduct>.MaintenanceExpiryDate().Value.ToLongDateString() });
                    break;
                default:
                    WriteMessage(Resources.strNotLicensed);
                    break;
            }
        }
    }

    /// <summary>
    /// Stores the value of a hidden option as the trial activation code. LicenseData is saved
    /// whenever parsing succeeds, even if the option was absent.
    /// </summary>
    public void SaveTrialCode(string[] parameters) {
        var addAction = new CommandOption(Localization.StringTable.Mo(), Localization.StringTable.mB());

        addAction.SetVisible(false);
        base.GetOutputWriter().Add(addAction);

        if (!base.ParseArguments(parameters)) {
            FlushOutput();
            return;
        }

        if (addAction.IsSpecified()) {
            LicenseData.Instance.TrialActivationCode = addAction.GetValue();
        }

        LicenseData.Instance.Save();
    }

    /// <summary>
    /// Acts only in structured output mode. It copies the result and the error output's errors and
    /// warnings into LicenseDetails, serializes it in the format selected by IsJsonFormat, writes
    /// it to standard output, then clears it. Because it is declared with new, calls through a
    /// CommandBase reference reach the base method instead.
    /// </summary>
    public new void AddDefaultOptions() {
        if (CommandContext.IsStructuredOutput) {
            LicenseDetails.Result = GetResultMessage();
            LicenseDetails.Errors = ((OutputObjectBase)CommandContext.ErrorOutput).Errors;
            LicenseDetails.Warnings = ((OutputObjectBase)CommandContext.ErrorOutput).Warnings;

            CommandContext.OutputText = OutputFormatter<LicenseInfo>.GetString(LicenseDetails, CommandContext.IsJsonFormat);
            CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, OutputType.StdOut);
            CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, OutputType.StdOut);
            LicenseDetails.Clear();
        }
    }

    /// <summary>
    /// Edition names come from b() after casting each ProductItem to LicensedProduct.
    /// </summary>
    private static string GetProductName(ProductItem edition) {
        return ((LicensedProduct)edition).b();
    }

    /// <summary>
    /// Used when exactly one edition exists; compares against that name ordinally, ignoring case.
    /// </summary>
    private bool MatchesOnlyEdition(LicensedProduct edition) {
        return string.Compare(edition.b(), editionNames[0], StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// Compares with the edition option's raw value, not its lowercased form, using
    /// invariant-culture case-insensitive comparison.
    /// </summary>
    private bool MatchesRequestedEdition(LicensedProduct edition) {
        return string.Equals(edition.b(), editionOption.GetValue(), StringComparison.InvariantCultureIgnoreCase);
    }
}
