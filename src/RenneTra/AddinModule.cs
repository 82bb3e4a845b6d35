/*
 * Wires an Outlook add-in into the host. InitializeComponent builds a legacy command bar and
 * several ribbon tabs, and their buttons lead to a small set of handlers. The initialize event
 * loads the log, starts an asynchronous update check and reads the shared Settings instance, which
 * most handlers use afterward. When mail is sent, the ItemSend handler skips log mails and items
 * that Helper flags to ignore, marks the rest and lets SendExtender decide whether to cancel.
 * Attach commands add files normally or replace them with small placeholder attachments whose
 * content is the local path, after CredentialsInspector confirms a login.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Security.Principal;
using System.Windows.Forms;

using Outlook = Microsoft.Office.Interop.Outlook;

using AddinExpress.MSO;

using Dorvelix.Util;
using Dorvelix.Dialogs;
using Dorvelix.Conf;
using RenneTra.Util;
using RenneTra.Dialogs;
using DorvelixPublicCommon;
using Application = System.Windows.Forms.Application;
using System.Threading;

namespace RenneTra
{
    /// <summary>
    ///    ADD-IN MODULE -  the core of your Add-in. Declare and initialize the Add-in components as shown below.
    /// </summary>
    /// 
    [ProgId("TaldaLor.AddinModule")]
    [Guid("4F746C43-A9D0-41E8-BEA5-BC59B52717A7")]
    public class AddinModule : ADXAddinModule
    {
        /// <summary>
        /// Legacy command bar that holds the logo button and the options popup;
        /// AddinModule_AddinInitialize docks it at the top.
        /// </summary>
        private ADXCommandBar    _uploaderCommandBar;
        /// <summary>
        /// Outlook application events component; this module subscribes only to ItemSend.
        /// </summary>
        public ADXOutlookAppEvents AdxOutlookEvents;
        private ADXCommandBarPopup adxCommandBarPopup1;
        private ADXCommandBarButton _configurationBtn;
        private ADXCommandBarPopup adxCommandBarPopup2;
        private ADXCommandBarButton _howToBtn;
        private ADXCommandBarButton _emailSupportBtn;
        private ADXCommandBarButton _sendLogBtn;
        private ADXCommandBarButton btnLogo;
        private ADXRibbonTab adxRibbonTab1;
        private ADXRibbonGroup adxRibbonGroup1;
        private ADXRibbonButton adxRibbonButtonConfig;
        private ADXRibbonGroup adxRibbonGroup2;
        private ADXRibbonBox adxRibbonBox1;
        private ADXRibbonButton adxRibbonButtonHowTo;
        private ADXRibbonButton adxRibbonButtonContact;
        private ImageList imageListRibbon;
        private ADXRibbonButton adxRibbonButtonSendLog;
        /// <summary>
        /// Sign out, the separator, Sent and Inbox are the four controls that SetSignedInStatus
        /// shows or hides together.
        /// </summary>
        private ADXRibbonButton adxRibbonSignOut;
        /// <summary>
        /// Intercepts Outlook's built-in AttachFile command in compose windows;
        /// adxRibbonCommandExplorer does the same in the main explorer ribbon.
        /// </summary>
        private ADXRibbonCommand adxRibbonCommand1;
        private ADXRibbonSeparator adxRibbonSeparator1;
        private ADXRibbonButton adxRibbonButton_Sent;
        private ADXRibbonButton adxRibbonButton_Inbox;
        private ADXRibbonCommand adxRibbonCommandExplorer;
        /// <summary>
        /// Adds a group inside Outlook's built-in new-message tab, placed after
        /// GroupIncludeMainTab, instead of creating a separate tab.
        /// </summary>
        private ADXRibbonTab adxRibbonTabNewEmail;
        private ADXRibbonGroup adxRibbonGroup3;
        private ADXRibbonButton adxRibbonButtonAttach;
        /// <summary>
        /// Targets the built-in message tab in the compose-tools context of the explorer, which is
        /// where inline replies are edited.
        /// </summary>
        private ADXRibbonTab adxRibbonInlineReply;
        private ADXRibbonGroup adxRibbonGroup4;
        private ADXRibbonButton adxRibbonButtonAttachFromInline;
        private ADXRibbonButton adxRibbonButtonAttachFolderFromInline;
        private ADXRibbonButton adxRibbonButtonAttachFolder;

        private IContainer components;
        /// <summary>
        /// Null until AddinModule_AddinInitialize assigns Settings.Instance; every handler that
        /// reads it depends on that event having run first.
        /// </summary>
        private Settings settings;

        public AddinModule()
        {
            // Forces TLS 1.2 for connections based on ServicePointManager, which includes the
            // WebClient update check started later from initialize.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Called before InitializeComponent and before any dialog exists, so forms shown later
            // use themed controls.
            System.Windows.Forms.Application.EnableVisualStyles();
            InitializeComponent();
        }

        /// <summary>
        /// Designer-style setup. Each component is created with the shared container, so disposing
        /// the container disposes all of them, and then captions, images and handlers are assigned.
        /// Image numbers index imageListRibbon, whose keys are set in order 0 to 7. The Ribbons
        /// flags pick the Outlook window types that show each control: mail read, mail compose or
        /// the main explorer. The ribbon Contact button is created with Visible set to false, so
        /// the command bar's e-mail support button is the visible route to that handler.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(AddinModule));
            this._uploaderCommandBar = new AddinExpress.MSO.ADXCommandBar(this.components);
            btnLogo = new ADXCommandBarButton(this.components);
            imageListRibbon = new System.Windows.Forms.ImageList(this.components);
            adxCommandBarPopup1 = new ADXCommandBarPopup(this.components);
            _configurationBtn = new ADXCommandBarButton(this.components);
            adxCommandBarPopup2 = new ADXCommandBarPopup(this.components);
            _howToBtn = new ADXCommandBarButton(this.components);
            _emailSupportBtn = new ADXCommandBarButton(this.components);
            _sendLogBtn = new ADXCommandBarButton(this.components);
            AdxOutlookEvents = new ADXOutlookAppEvents(this.components);
            adxRibbonTab1 = new ADXRibbonTab(this.components);
            adxRibbonGroup1 = new ADXRibbonGroup(this.components);
            adxRibbonButtonConfig = new ADXRibbonButton(this.components);
            adxRibbonSignOut = new ADXRibbonButton(this.components);
            adxRibbonSeparator1 = new ADXRibbonSeparator(this.components);
            adxRibbonButton_Sent = new ADXRibbonButton(this.components);
            adxRibbonButton_Inbox = new ADXRibbonButton(this.components);
            adxRibbonGroup2 = new ADXRibbonGroup(this.components);
            adxRibbonBox1 = new ADXRibbonBox(this.components);
            adxRibbonButtonHowTo = new ADXRibbonButton(this.components);
            adxRibbonButtonContact = new ADXRibbonButton(this.components);
            adxRibbonButtonSendLog = new ADXRibbonButton(this.components);
            adxRibbonCommand1 = new ADXRibbonCommand(this.components);
            adxRibbonCommandExplorer = new ADXRibbonCommand(this.components);
            adxRibbonTabNewEmail = new ADXRibbonTab(this.components);
            adxRibbonGroup3 = new ADXRibbonGroup(this.components);
            adxRibbonButtonAttach = new ADXRibbonButton(this.components);
            adxRibbonButtonAttachFolder = new ADXRibbonButton(this.components);
            adxRibbonInlineReply = new ADXRibbonTab(this.components);
            adxRibbonGroup4 = new ADXRibbonGroup(this.components);
            adxRibbonButtonAttachFromInline = new ADXRibbonButton(this.components);
            adxRibbonButtonAttachFolderFromInline = new ADXRibbonButton(this.components);
            // 
            // _uploaderCommandBar
            // 
            this._uploaderCommandBar.CommandBarName = "adxCommandBar1";
            this._uploaderCommandBar.CommandBarTag = "8e892c5d-77ff-4fa6-965b-486232a865d5";
            this._uploaderCommandBar.Controls.Add(this.btnLogo);
            this._uploaderCommandBar.Controls.Add(this.adxCommandBarPopup1);
            this._uploaderCommandBar.UpdateCounter = 9;
            // 
            // btnLogo
            //
            this.btnLogo.ControlTag = "1cddb6a0-c728-4ab2-8611-1357ed3636d2";
            this.btnLogo.Image = 7;
            this.btnLogo.ImageList = this.imageListRibbon;
            this.btnLogo.ImageTransparentColor = Color.White;
            this.btnLogo.Style = AddinExpress.MSO.ADXMsoButtonStyle.adxMsoButtonIcon;
            this.btnLogo.UpdateCounter = 21;
            this.btnLogo.Click += new ADXClick_EventHandler(this.btnLogo_Click);
            // 
            // imageListRibbon
            // 
            this.imageListRibbon.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListRibbon.ImageStream")));
            this.imageListRibbon.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListRibbon.Images.SetKeyName(0, "sent32.png");
            this.imageListRibbon.Images.SetKeyName(1, "receive32.png");
            this.imageListRibbon.Images.SetKeyName(2, "signout.png");
            this.imageListRibbon.Images.SetKeyName(3, "logo42.png");
            this.imageListRibbon.Images.SetKeyName(4, "logoFolder52.png");
            this.imageListRibbon.Images.SetKeyName(5, "logoSquare64.png");
            this.imageListRibbon.Images.SetKeyName(6, "logo32.png");
            this.imageListRibbon.Images.SetKeyName(7, "logo32square.png");
            // 
            // adxCommandBarPopup1
            // 
            this.adxCommandBarPopup1.Caption = "Dorvelix Outlook Add-in options";
            this.adxCommandBarPopup1.Controls.Add(this._configurationBtn);
            this.adxCommandBarPopup1.Controls.Add(this.adxCommandBarPopup2);
            this.adxCommandBarPopup1.ControlTag = "be1be3ce-68c8-406e-8a64-cfb0a0f7305f";
            this.adxCommandBarPopup1.UpdateCounter = 2;
            // 
            // _configurationBtn
            // 
            this._configurationBtn.Caption = "Configure Dorvelix Outlook Add-in";
            this._configurationBtn.ControlTag = "62179519-bd50-49e3-8c59-426bf7161e0f";
            this._configurationBtn.ImageTransparentColor = System.Drawing.Color.Transparent;
            this._configurationBtn.UpdateCounter = 7;
            this._configurationBtn.Click += new ADXClick_EventHandler(this._configurationBtn_Click);
            // 
            // adxCommandBarPopup2
            // 
            this.adxCommandBarPopup2.Caption = "Help";
            this.adxCommandBarPopup2.Controls.Add(this._howToBtn);
            this.adxCommandBarPopup2.Controls.Add(this._emailSupportBtn);
            this.adxCommandBarPopup2.Controls.Add(this._sendLogBtn);
            this.adxCommandBarPopup2.ControlTag = "d3eeb133-67ba-450d-a778-c36ed3a6de53";
            this.adxCommandBarPopup2.UpdateCounter = 1;
            // 
            // _howToBtn
            // 
            this._howToBtn.Caption = "How to use";
            this._howToBtn.ControlTag = "b3a7d55b-2ed2-4d43-a5ca-bfc6ae8b19a5";
            this._howToBtn.ImageTransparentColor = System.Drawing.Color.Transparent;
            this._howToBtn.UpdateCounter = 4;
            this._howToBtn.Click += new ADXClick_EventHandler(this._howToBtn_Click);
            // 
            // _emailSupportBtn
            // 
            this._emailSupportBtn.Caption = "E-mail support";
            this._emailSupportBtn.ControlTag = "96ebcead-515b-42c4-a323-14daf52c9531";
            this._emailSupportBtn.ImageTransparentColor = System.Drawing.Color.Transparent;
            this._emailSupportBtn.UpdateCounter = 4;
            this._emailSupportBtn.Click += new ADXClick_EventHandler(this._emailSupportBtn_Click);
            // 
            // _sendLogBtn
            // 
            this._sendLogBtn.Caption = "Send log files to Support";
            this._sendLogBtn.ControlTag = "661abf9a-d3a2-4f0b-8db7-c64d8287328f";
            this._sendLogBtn.ImageTransparentColor = System.Drawing.Color.Transparent;
            this._sendLogBtn.UpdateCounter = 5;
            this._sendLogBtn.Click += new ADXClick_EventHandler(this._sendLogBtn_Click);
            // 
            // AdxOutlookEvents
            // 
            this.AdxOutlookEvents.ItemSend += new AddinExpress.MSO.ADXOlItemSend_EventHandler(this.AdxOutlookEvents_ItemSend);
            // 
            // adxRibbonTab1
            // 
            this.adxRibbonTab1.Caption = "Dorvelix";
            this.adxRibbonTab1.Controls.Add(this.adxRibbonGroup1);
            this.adxRibbonTab1.Controls.Add(this.adxRibbonGroup2);
            this.adxRibbonTab1.Id = "adxRibbonTab_0d87d12dcfec421bab3c660b17fd5f57";
            this.adxRibbonTab1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonGroup1
            // 
            this.adxRibbonGroup1.Caption = "Options";
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonButtonConfig);
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonSignOut);
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonSeparator1);
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonButton_Sent);
            this.adxRibbonGroup1.Controls.Add(this.adxRibbonButton_Inbox);
            this.adxRibbonGroup1.Id = "adxRibbonGroup_5660d5a7039f4235b7e0b4c538638b83";
            this.adxRibbonGroup1.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonGroup1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonButtonConfig
            // 
            this.adxRibbonButtonConfig.Caption = "Configure";
            this.adxRibbonButtonConfig.Id = "adxRibbonButton_aa2c9add2a6d4884b24eaa40f44e420e";
            this.adxRibbonButtonConfig.Image = 7;
            this.adxRibbonButtonConfig.ImageList = this.imageListRibbon;
            this.adxRibbonButtonConfig.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonConfig.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonButtonConfig.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.adxRibbonButtonConfig.OnClick += new ADXRibbonOnAction_EventHandler(this.adxRibbonButtonConfig_OnClick);
            // 
            // adxRibbonSignOut
            // 
            this.adxRibbonSignOut.Caption = "Sign out";
            this.adxRibbonSignOut.Id = "adxRibbonButton_02c0ffd2c039459b97661cf64aa54566";
            this.adxRibbonSignOut.Image = 2;
            this.adxRibbonSignOut.ImageList = this.imageListRibbon;
            this.adxRibbonSignOut.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonSignOut.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonSignOut.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.adxRibbonSignOut.OnClick += new ADXRibbonOnAction_EventHandler(this.adxRibbonSignOut_OnClick);
            // 
            // adxRibbonSeparator1
            // 
            this.adxRibbonSeparator1.Id = "adxRibbonSeparator_f555fc398a3b4a3f86e922c270338e83";
            this.adxRibbonSeparator1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonButton_Sent
            // 
            this.adxRibbonButton_Sent.Caption = "Sent";
            this.adxRibbonButton_Sent.Id = "adxRibbonButton_3053bc5b681242ee82fd4533b80f12f7";
            this.adxRibbonButton_Sent.Image = 1;
            this.adxRibbonButton_Sent.ImageList = this.imageListRibbon;
            this.adxRibbonButton_Sent.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton_Sent.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonButton_Sent.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.adxRibbonButton_Sent.OnClick += new ADXRibbonOnAction_EventHandler(this.adxRibbonButton_Sent_OnClick);
            // 
            // adxRibbonButton_Inbox
            // 
            this.adxRibbonButton_Inbox.Caption = "Inbox";
            this.adxRibbonButton_Inbox.Id = "adxRibbonButton_d9e39cbc5e9d45bea6bf6943c2c7549e";
            this.adxRibbonButton_Inbox.Image = 0;
            this.adxRibbonButton_Inbox.ImageList = this.imageListRibbon;
            this.adxRibbonButton_Inbox.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButton_Inbox.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonButton_Inbox.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.adxRibbonButton_Inbox.OnClick += new ADXRibbonOnAction_EventHandler(this.adxRibbonButton_Inbox_OnClick);
            // 
            // adxRibbonGroup2
            // 
            this.adxRibbonGroup2.Caption = "Help";
            this.adxRibbonGroup2.Controls.Add(this.adxRibbonBox1);
            this.adxRibbonGroup2.Id = "adxRibbonGroup_0426258d64ab4236b7faa3926706f3c4";
            this.adxRibbonGroup2.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonGroup2.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonBox1
            // 
            this.adxRibbonBox1.BoxStyle = AddinExpress.MSO.ADXRibbonXBoxStyle.Horizontal;
            this.adxRibbonBox1.Controls.Add(this.adxRibbonButtonHowTo);
            this.adxRibbonBox1.Controls.Add(this.adxRibbonButtonContact);
            this.adxRibbonBox1.Controls.Add(this.adxRibbonButtonSendLog);
            this.adxRibbonBox1.Id = "adxRibbonBox_4577d091d2de45ee8560d05e072f980a";
            this.adxRibbonBox1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonButtonHowTo
            // 
            this.adxRibbonButtonHowTo.Caption = "How to use";
            this.adxRibbonButtonHowTo.Glyph = global::RenneTra.Properties.Resources.help32;
            this.adxRibbonButtonHowTo.Id = "adxRibbonButton_ba0eb1433520414e9e3bdc904229b50f";
            this.adxRibbonButtonHowTo.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonHowTo.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonButtonHowTo.OnClick += new ADXRibbonOnAction_EventHandler(this.adxRibbonButtonHowTo_OnClick);
            // 
            // adxRibbonButtonContact
            // 
            this.adxRibbonButtonContact.Caption = "Contact support";
            this.adxRibbonButtonContact.Id = "adxRibbonButton_d7d4d318fe3d4c78940cee541da823c2";
            this.adxRibbonButtonContact.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonContact.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonButtonContact.Visible = false;
            this.adxRibbonButtonContact.OnClick += new ADXRibbonOnAction_EventHandler(this.adxRibbonButtonContact_OnClick);
            // 
            // adxRibbonButtonSendLog
            // 
            this.adxRibbonButtonSendLog.Caption = "Send log files";
            this.adxRibbonButtonSendLog.Glyph = global::RenneTra.Properties.Resources.send_logs;
            this.adxRibbonButtonSendLog.Id = "adxRibbonButton_4ba86704583947338277fcc4862e496e";
            this.adxRibbonButtonSendLog.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonSendLog.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailRead | AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose | AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonButtonSendLog.OnClick += new ADXRibbonOnAction_EventHandler(this.adxRibbonButtonSendLog_OnClick);
            // 
            // adxRibbonCommand1
            // 
            this.adxRibbonCommand1.Id = "adxRibbonCommand_c1fa84fe08684ddeaf31594e430a7b1a";
            this.adxRibbonCommand1.IdMso = "AttachFile";
            this.adxRibbonCommand1.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose;
            this.adxRibbonCommand1.OnAction += new ADXRibbonCommand_EventHandler(this.adxRibbonCommand1_OnAction);
            // 
            // adxRibbonCommandExplorer
            // 
            this.adxRibbonCommandExplorer.Id = "adxRibbonCommand_c1fa84fe08684ddeaf31594e430a7b1a";
            this.adxRibbonCommandExplorer.IdMso = "AttachFile";
            this.adxRibbonCommandExplorer.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonCommandExplorer.OnAction += new ADXRibbonCommand_EventHandler(this.adxRibbonCommandExplorer_OnAction);
            // 
            // adxRibbonTabNewEmail
            // 
            this.adxRibbonTabNewEmail.Caption = "Dorvelix";
            this.adxRibbonTabNewEmail.Controls.Add(this.adxRibbonGroup3);
            this.adxRibbonTabNewEmail.Id = "adxRibbonTab_ba281c5a02df4c4a9f1722523e6c58db";
            this.adxRibbonTabNewEmail.IdMso = "TabNewMailMessage";
            this.adxRibbonTabNewEmail.InsertAfterIdMso = "GroupIncludeMainTab";
            this.adxRibbonTabNewEmail.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose;
            // 
            // adxRibbonGroup3
            // 
            this.adxRibbonGroup3.Caption = "Dorvelix";
            this.adxRibbonGroup3.Controls.Add(this.adxRibbonButtonAttach);
            this.adxRibbonGroup3.Controls.Add(this.adxRibbonButtonAttachFolder);
            this.adxRibbonGroup3.Id = "adxRibbonGroup_fe73bb73b43c488f88df45df45a99fee";
            this.adxRibbonGroup3.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonGroup3.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose;
            // 
            // adxRibbonButtonAttach
            // 
            this.adxRibbonButtonAttach.Caption = "Attach File";
            this.adxRibbonButtonAttach.Id = "adxRibbonButton_bb1c070112ad4781b62eefd4139c54eb";
            this.adxRibbonButtonAttach.Image = 5;
            this.adxRibbonButtonAttach.ImageList = this.imageListRibbon;
            this.adxRibbonButtonAttach.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonAttach.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose;
            this.adxRibbonButtonAttach.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.adxRibbonButtonAttach.OnClick += new ADXRibbonOnAction_EventHandler(this.adxRibbonButtonAttach_OnClick);
            // 
            // adxRibbonButtonAttachFolder
            // 
            this.adxRibbonButtonAttachFolder.Caption = "Attach Folder";
            this.adxRibbonButtonAttachFolder.Id = "adxRibbonButton_3b0279e9a3e84027b63f6426f6196e0d";
            this.adxRibbonButtonAttachFolder.Image = 4;
            this.adxRibbonButtonAttachFolder.ImageList = this.imageListRibbon;
            this.adxRibbonButtonAttachFolder.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonAttachFolder.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookMailCompose;
            this.adxRibbonButtonAttachFolder.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.adxRibbonButtonAttachFolder.OnClick += new ADXRibbonOnAction_EventHandler(this.adxRibbonButtonAttachFolder_OnClick);
            //
            // adxRibbonInlineReply
            //
            this.adxRibbonInlineReply.Caption = "Dorvelix";
            this.adxRibbonInlineReply.Context = "Outlook.TabComposeTools";
            this.adxRibbonInlineReply.Controls.Add(this.adxRibbonGroup4);
            this.adxRibbonInlineReply.Id = "adxRibbonTab_ba210e12d8e9479cb0c773f1d6007fc1";
            this.adxRibbonInlineReply.IdMso = "TabMessage";
            this.adxRibbonInlineReply.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonGroup4
            // 
            this.adxRibbonGroup4.Caption = "Dorvelix";
            this.adxRibbonGroup4.Controls.Add(this.adxRibbonButtonAttachFromInline);
            this.adxRibbonGroup4.Controls.Add(this.adxRibbonButtonAttachFolderFromInline);
            this.adxRibbonGroup4.Id = "adxRibbonGroup_4ffb5ef538db4477bb3a497b51e7b0a7";
            this.adxRibbonGroup4.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonGroup4.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            // 
            // adxRibbonButtonAttachFromInline
            // 
            this.adxRibbonButtonAttachFromInline.Caption = "Attach File";
            this.adxRibbonButtonAttachFromInline.Id = "adxRibbonButton_65e3e56b2ab34f24b8780666274b63cc";
            this.adxRibbonButtonAttachFromInline.Image = 0;
            this.adxRibbonButtonAttachFromInline.ImageList = this.imageListRibbon;
            this.adxRibbonButtonAttachFromInline.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonAttachFromInline.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonButtonAttachFromInline.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.adxRibbonButtonAttachFromInline.OnClick += new ADXRibbonOnAction_EventHandler(this.adxRibbonButtonAttachFromInline_OnClick);
            // 
            // adxRibbonButtonAttachFolderFromInline
            // 
            this.adxRibbonButtonAttachFolderFromInline.Caption = "Attach Folder";
            this.adxRibbonButtonAttachFolderFromInline.Glyph = global::RenneTra.Properties.Resources.logo32folder;
            this.adxRibbonButtonAttachFolderFromInline.Id = "adxRibbonButton_34269b80fe3c4a388d1b9c43cfa682d4";
            this.adxRibbonButtonAttachFolderFromInline.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonAttachFolderFromInline.Ribbons = AddinExpress.MSO.ADXRibbons.msrOutlookExplorer;
            this.adxRibbonButtonAttachFolderFromInline.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
            this.adxRibbonButtonAttachFolderFromInline.OnClick += new ADXRibbonOnAction_EventHandler(this.adxRibbonButtonAttachFolderFromInline_OnClick);
            // 
            // AddinModule
            // 
            this.AddinName = "TaldaLor";
            this.PageTitle = "Dorvelix Outlook Add-in";
            this.RegisterForAllUsers = true;
            this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;
            this.AddinInitialize += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinInitialize);
            this.AddinStartupComplete += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinStartupComplete);
        }

        /// <summary>
        /// Creates the container if it is still null, so the base class always gets a usable
        /// container.
        /// </summary>
        public override IContainer GetContainer()
        {
            if (components == null)
                components = new Container();
            return components;
        }

        #region Add-in Express automatic code

        // Required by Add-in Express - do not modify
        // the methods within this region

        [ComRegisterFunction]
        public static void AddinRegister(System.Type t)
        {
            // Runs when the assembly is registered for COM and passes the type to Add-in Express
            // for its own registration.
            ADXAddinModule.ADXRegister(t);
        }

        /// <summary>
        /// Counterpart of AddinRegister, run when the assembly is unregistered for COM.
        /// </summary>
        [ComUnregisterFunction]
        public static void AddinUnregister(System.Type t)
        {
            ADXAddinModule.ADXUnregister(t);
        }

        public override void UninstallControls()
        {
            base.UninstallControls();
        }

        #endregion
        /// <summary>
        /// Host application cast to the Outlook interface; the as cast yields null if the host is
        /// not Outlook.
        /// </summary>
        public Microsoft.Office.Interop.Outlook._Application OutlookApp
        {
            get
            {
                return this.HostApplication as Microsoft.Office.Interop.Outlook._Application;
            }
        }
        #region //old implementation, for now hide this as new way uses the ribbon
        /// <summary>
        /// Opens the configuration dialog modally, then refreshes the signed-in ribbon buttons from
        /// the stored credentials, because the dialog may have signed the user in or out. btnLogo
        /// and the ribbon Configure button both lead here.
        /// </summary>
        private void _configurationBtn_Click(object sender)
        {
            ConfigDialog cfgDialog = new ConfigDialog(this.settings);
            cfgDialog.BringToFront();
            cfgDialog.ShowDialog();
            SetSignedInStatus(settings.CredentialsStored());
        }

        #endregion

        private void _howToBtn_Click(object sender)
        {
            // Any exception from the dialog is logged instead of being passed to Outlook.
            try
            {
                //This opens a disclaimer window that sends the user to the how to guide
                HowToDlg howToDialog = new HowToDlg();
                howToDialog.ShowDialog();
            }
            catch (Exception err)
            {
                log.Write(err);
            }
        }

        /// <summary>
        /// Opens an unsent support mail for the user to finish and send. Each COM object is passed
        /// to Helper.ComRelease in finally, whether or not creation succeeded.
        /// </summary>
        private void _emailSupportBtn_Click(object sender)
        {
            Outlook.MailItem mailItem = null;
            Outlook.UserProperties userProperties = null;
            Outlook.UserProperty userProperty = null;
            try
            {
                mailItem = this.OutlookApp.CreateItem(Outlook.OlItemType.olMailItem) as Outlook.MailItem;
                // CreateItem's result goes through an as cast, so anything other than a mail item
                // ends up in the else branch and shows an error message.
                if (mailItem != null)
                {
                    mailItem.Subject = "Dorvelix Outlook Plugin Support Request";
                    mailItem.To = "'Dorvelix Support'<support@helpdesk.example>";

                    userProperties = mailItem.UserProperties;
                    // Stamps the support mail with a new GUID in the "DorveLixStamp" user
                    // property.
                    userProperty = userProperties.Add("DorveLixStamp", Outlook.OlUserPropertyType.olText, false, Type.Missing);
                    userProperty.Value = Guid.NewGuid().ToString();
                    mailItem.Display(Type.Missing);
                }
                else
                {
                    MessageBox.Show(Properties.Resources.EmailSupportErrorMessage, Properties.Resources.MessageboxTitle);
                }
            }
            catch (Exception err)
            {
                log.Write(err);
            }
            finally
            {
                Helper.ComRelease(mailItem);
                Helper.ComRelease(userProperties);
                Helper.ComRelease(userProperty);
            }

        }

        /// <summary>
        /// Builds a draft with the current log file attached and displays it so the user can
        /// describe the problem; the mail is never sent automatically.
        /// </summary>
        private void _sendLogBtn_Click(object sender)
        {
            Outlook.Attachment logFileAttachment = null;
            Outlook.Attachments mailattachments = null;
            Outlook.MailItem logMail = null;
            try
            {
                // Checked first, so a missing log shows a message instead of failing at attach
                // time.
                if (!File.Exists(log.LogFileName()))
                {
                    MessageBox.Show(Properties.Resources.LogFileNotFound, Properties.Resources.MessageboxTitle);
                    return;
                }
                
                // Create a new mail item
                logMail = Helper.GetDefaultDraftItemsFolder(OutlookApp).Items.Add(Outlook.OlItemType.olMailItem) as Outlook.MailItem;
                // Adding through the drafts folder's Items creates the item in that folder. The as
                // cast gives null for any other item type, which becomes an exception that the
                // catch logs.
                if (logMail == null)
                {
                    throw new Exception("logMail variable is null");
                }
                // Saved once right after creation, before any field is filled, and again at the
                // end after the attachment is added.
                logMail.Save();
                logMail.Subject = "Dorvelix Outlook Plugin Log";
                logMail.To = "support@helpdesk.example";
                logMail.BodyFormat = Outlook.OlBodyFormat.olFormatHTML;
                // Body is assigned and then HTMLBody is set to the same string. Its first line is
                // what the ItemSend body check looks for, so the log mail is not intercepted.
                logMail.HTMLBody = logMail.Body = "Log file Attached to email.<br/><br/><b>Please explain your problem here:</b><br/><br/>";
                // The collection is kept in a variable so the finally block can release it. The
                // log is then attached by value at position 1 under its own file name.
                mailattachments = logMail.Attachments;

                //attach log file
                logFileAttachment = mailattachments.Add(log.LogFileName(), Outlook.OlAttachmentType.olByValue, 1, Path.GetFileName(log.LogFileName()));
                logMail.Display(Type.Missing);
                // The second save keeps the subject, body and attachment on the draft.
                logMail.Save();
            }
            catch (Exception err)
            {
                log.Write(err);
            }
            finally
            {
                Helper.ComRelease(logFileAttachment);
                Helper.ComRelease(mailattachments);
                Helper.ComRelease(logMail);
            }
        }

        private void AddinModule_AddinInitialize(object sender, EventArgs e)
        {
            try
            {
                // Sets the source value for Communication.Http before any other startup work.
                Communication.Http.CommonSource = PublicCommonConst.Sources.DorvelixOutlookConfigDev;
                // Loaded before the startup banner, so the banner lines are written into it.
                log.Load();
                log.WriteLine("");
                log.WriteLine("**********************************************************************");
                log.WriteLine("Starting MS Outlook " + Helper.GetOfficeVersionName() + " with Dorvelix Outlook Add-in version " + Properties.Resources.Version);
                log.WriteLine("**********************************************************************");
                log.WriteLine("");

                // Only starts the download. The prompt logic runs later in
                // CheckForUpdate_Completed, which reads settings.
                CheckForUpdate();
                _uploaderCommandBar.Position = AddinExpress.MSO.ADXMsoBarPosition.adxMsoBarTop;
                settings = Settings.Instance;
                // firstrunComplete is set and saved before the welcome dialog is scheduled, so the
                // dialog appears on one startup only, even if the user closes it without
                // configuring anything.
                if (!settings.firstrunComplete)
                {
                    settings.firstrunComplete = true;
                    settings.SaveSettings();

                    //add urls to ieCache, so that they can be loaded faster when needed
                    Helper.CheckRegistry();


                    // The dialog is delayed by 3000 ms (3 seconds) through a WinForms timer, whose
                    // Tick runs on the UI thread; ShowConfigurationDialog stops and disposes the
                    // timer so it fires once.
                    System.Windows.Forms.Timer welcomeTimer = new System.Windows.Forms.Timer { Interval = 3000, Enabled = true };
                    welcomeTimer.Tick += ShowConfigurationDialog;
                    welcomeTimer.Start();

                }
                else
                {
                    // On later starts the signed-in buttons follow the stored credentials at once;
                    // on the first run this happens after the welcome dialog closes.
                    SetSignedInStatus(settings.CredentialsStored());
                }
            }
            catch (Exception err)
            {
                log.Write(err);
            }
        }

        /// <summary>
        /// Tick handler for the first-run timer.
        /// </summary>
        private void ShowConfigurationDialog(object sender, EventArgs e)
        {
            //this timer only gets called once at startup, on first run
            System.Windows.Forms.Timer timer = sender as System.Windows.Forms.Timer;
            // The timer is stopped before the modal dialog opens; otherwise Tick would fire again
            // every 3 seconds while ShowDialog pumps messages.
            if (timer != null)
            {
                timer.Stop();
                timer.Enabled = false;
                timer.Dispose();
            }

            //First show config dialog
            ConfigDialog cfgDialog = new ConfigDialog(this.settings);
            cfgDialog.BringToFront();
            cfgDialog.ShowDialog();
            SetSignedInStatus(settings.CredentialsStored());
        }

        private void AddinModule_AddinStartupComplete(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Runs the check only for members of the local Administrators role; other users get a log
        /// line saying the check was skipped.
        /// </summary>
        private void CheckForUpdate()
        {
            try
            {
                if (IsAdministrator())
                {
                    WebClient downloader = new WebClient();
                    // An environment variable, when set, replaces the built-in update address.
                    string url = Environment.GetEnvironmentVariable("DORVELIX_UPDATE_URL") ?? "https://www.updates.example/link.ashx?id=1066";
                    // The handler is attached before OpenReadAsync starts; the handler itself
                    // disposes the WebClient when it finishes.
                    downloader.OpenReadCompleted += CheckForUpdate_Completed;
                    downloader.OpenReadAsync(new Uri(url));
                }
                else
                {
                    log.WriteLine("Skipping update check as user is not in admin role");
                }
            }
            catch (Exception err)
            {
                log.Write(err);
            }
        }

        /// <summary>
        /// True when the current Windows identity's token is in the built-in Administrators role;
        /// under UAC a filtered token reports false unless Outlook runs elevated.
        /// </summary>
        static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Parses the downloaded XML and compares the newestversion text with the version in
        /// resources; when the remote version is newer, prompts at most once per 14 days counted
        /// from settings.updateDate. Download errors surface when e.Result is read and go to the
        /// catch, as does a missing node or unparsable version text; the catch logs the problem and
        /// ends the check.
        /// </summary>
        private void CheckForUpdate_Completed(object sender, OpenReadCompletedEventArgs e)
        {
            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                // A null resolver keeps the load from fetching external DTDs or entities that the
                // downloaded document references.
                doc.XmlResolver = null;
                using (var result = e.Result) doc.Load(result);
                // SelectSingleNode returns null when the path is absent, and reading .Value then
                // throws into the catch.
                String newestVersion = doc.SelectSingleNode("/Settings/root/newestversion/text()").Value;
                Version currentVersion = new Version(Properties.Resources.Version);
                // System.Version compares major, minor, build and revision numerically in that
                // order, so only a strictly newer remote version continues; an equal or older one
                // ends here without a log line.
                if (currentVersion.CompareTo(new Version(newestVersion)) < 0)
                {
                    log.WriteLine("Update found - latest version is " + newestVersion + " - current version is " + Properties.Resources.Version);
                    // Today's date at midnight is compared with updateDate plus 14 days. Example:
                    // with updateDate 10 days ago the condition holds and the user is left alone;
                    // at 14 or more days the dialog appears.
                    if (DateTime.Now.Date < settings.updateDate.AddDays(14))
                    {
                        log.WriteLine(String.Format("Do not bug user to update - last update was {0:s}", settings.updateDate));
                    }
                    else
                    {
                        log.WriteLine("Bugging user to update");
                        UpdateDlg updateDlg = new UpdateDlg(settings);
                        updateDlg.ShowDialog();
                    }
                }
            }
            catch (Exception exp)
            {
                log.WriteLine("Problem parsing update string / aborting update check");
                log.WriteLine(exp.ToString());
            }
            finally
            {
                (sender as WebClient)?.Dispose();
            }
        }

        /// <summary>
        /// Runs for every outgoing item, and the order of checks matters. An item whose send an
        /// earlier handler already cancelled passes through untouched, as do non-mail items, the
        /// log mail and items that Helper.ShouldIgnoreDorvelix flags. Every other mail gets the
        /// enforce property (false if absent), and SendExtender decides whether to cancel. Any
        /// failure asks the user whether to send anyway.
        /// </summary>
        private void AdxOutlookEvents_ItemSend(object sender, ADXOlItemSendEventArgs e)
        {
            Outlook.MailItem mail = null;
            bool isDorvelixEmail = false;
            try
            {
                log.WriteLine("Entering send handler");
                mail = e.Item as Outlook.MailItem;
                // Non-mail items give null from the as cast and are left alone.
                if (mail == null || e.Cancel)
                    return;

                // The log mail's body starts with this line, so editing that line breaks this check.
                if(mail.Body != null && mail.Body.StartsWith("Log file Attached to email."))
                {
                    //this communication should not be intercepted, as it is contains a log file attachment
                    return;
                }

                // The result is kept in isDorvelixEmail so the log line in finally can report it.
                isDorvelixEmail = Helper.ShouldIgnoreDorvelix(mail);
                if (isDorvelixEmail)
                    return;

                // The property is added with false only when it is absent, so a true value set
                // earlier by the attach commands is kept.
                Helper.AddDorvelixEnforcePropertyIfNotExists(mail, false);
                SendExtender sendExtender = new SendExtender(settings);
                bool shouldCancelSend = sendExtender.Execute(mail);
                log.WriteLine("Email send - should cancel: " + shouldCancelSend);
                if (shouldCancelSend) e.Cancel = true;
            }
            catch (Exception x)
            {
                // Nested try with an empty catch, so a failure in logging or in the dialog cannot
                // leave the send handler; if that happens, e.Cancel keeps its earlier value.
                try
                {
                    log.WriteLine("Unhandled error in Email send. : " + x);
                    log.WriteLine("Will ask user if they want to continue sending with Outlook.");
                    using (WindowWrapper windowWrapper = new WindowWrapper(mail))
                    {
                        DialogResult result = new QuestionDlg(Properties.Resources.ErrorSettingUpEmailContinue, SystemIcons.Error).ShowDialog(windowWrapper);
                        // Any answer other than Yes, including closing the dialog, cancels the
                        // send.
                        if (result != DialogResult.Yes)
                            e.Cancel = true;
                    }

                }
                catch { }
            }
            finally
            {
                try
                {
                    // Logged in finally, so every path, early returns included, records the final
                    // Cancel value; mail.Subject is read before mail is passed to ComRelease.
                    log.WriteLine("Email send - finally e.Cancel is: " + e.Cancel + "; is dorvelix email: " + isDorvelixEmail + "; mail subject: " + 
                        ((mail != null) ? mail.Subject : "NULL")
                    );
                    Helper.ComRelease(mail);
                }
                catch { }
            }
        }

        /// <summary>
        /// A click on the command bar logo opens the same configuration flow.
        /// </summary>
        private void btnLogo_Click(object sender)
        {
            _configurationBtn_Click(sender);
        }

        /// <summary>
        /// The ribbon Configure button shares the command bar handler.
        /// </summary>
        private void adxRibbonButtonConfig_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            _configurationBtn_Click(sender);
        }

        private void adxRibbonButtonHowTo_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            _howToBtn_Click(sender);
        }

        /// <summary>
        /// Handler for the ribbon Contact button, which InitializeComponent creates hidden.
        /// </summary>
        private void adxRibbonButtonContact_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            _emailSupportBtn_Click(sender);
        }

        private void adxRibbonButtonSendLog_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            _sendLogBtn_Click(sender);
        }

        /// <summary>
        /// Settings are cleared only after a Yes in the confirmation box; the signed-in buttons are
        /// then hidden directly instead of re-reading the credentials.
        /// </summary>
        private void adxRibbonSignOut_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            if (MessageBox.Show(Properties.Resources.ConfirmSignOut, Properties.Resources.MessageboxTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                settings.SignOut();
                SetSignedInStatus(false);
            }
        }

        /// <summary>
        /// The chained assignment gives the same Visible value to Inbox, Sent, the separator and
        /// Sign out; Configure and the help group stay visible either way.
        /// </summary>
        private void SetSignedInStatus(bool signedIn)
        {
            //show signed in buttons only when we are signed in
            //- also - cannot use both single ribbon control and xml customizations
            this.adxRibbonButton_Inbox.Visible = this.adxRibbonButton_Sent.Visible = this.adxRibbonSeparator1.Visible = this.adxRibbonSignOut.Visible = signedIn;
        }
        /// <summary>
        /// Replaces Outlook's attach dialog for one mail. Returns false, which lets the built-in
        /// command run, when the item is not a mail, no credentials are stored, or the user
        /// declines to bypass the size limit. Otherwise returns true so the caller cancels the
        /// built-in command, and that includes the case where the user closes the file picker
        /// without choosing anything.
        /// </summary>
        private bool HandleAttachment(Outlook.MailItem currMail)
        {
            if (currMail == null)
            {
                log.WriteLine("CurrentItem is not a mail item - showing normal attachment");
                return false;
            }

            if (!settings.CredentialsStored())
            {
                //show normal attachment dialog          
                return false;
            }

            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Multiselect = true;
            // Files are tried one at a time in the picker's order; each one succeeds or falls back
            // independently of the others.
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {

                Outlook.Attachments mailattachments = currMail.Attachments;
                bool bypassExchangeLimit = false;
                // The wrapper makes the question dialog a child of the mail's window.
                WindowWrapper wrapper = new WindowWrapper(currMail);
                log.WriteLine("Checking attachments...");
                try
                {
                    foreach (string fileName in openFileDialog.FileNames)
                    {
                        Outlook.Attachment fileAttachment = null;
                        Outlook.Attachment placeholderAttachment = null;
                        try
                        {
                            // A normal by-value attach is tried first, and continue skips the
                            // fallback. Any exception from Add is treated as reaching the server
                            // size limit.
                            fileAttachment = mailattachments.Add(fileName, Outlook.OlAttachmentType.olByValue, 1, System.IO.Path.GetFileName(fileName));
                            log.WriteLine(System.IO.Path.GetFileName(fileName) + " added successfully");
                            continue;
                        }
                        catch
                        {
                            DialogResult res = DialogResult.None;
                            // The question is asked at most once per call; after a Yes,
                            // bypassExchangeLimit stays true and later failing files go straight
                            // to the placeholder. Example: three files where the second and third
                            // fail; the user is asked only about the second.
                            if (!bypassExchangeLimit)
                            {
                                res = new QuestionDlg(Properties.Resources.BypassExchangeLimit, null).ShowDialog(wrapper);
                                if (res == DialogResult.Yes)
                                {
                                    MessageBox.Show(Properties.Resources.InformationAttachedFile, Properties.Resources.MessageboxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                            }

                            log.WriteLine(System.IO.Path.GetFileName(fileName) + " - total size exceed exchange server limit");

                            // Once bypassed, each oversized file becomes a ".dorvelix" placeholder
                            // holding its path, and the mail is marked for Dorvelix handling.
                            if (bypassExchangeLimit || res == DialogResult.Yes)
                            {
                                bypassExchangeLimit = true;
                                Helper.SetDorvelixEnforceProperty(currMail, true);
                                //Create file indicating the type of put...
                                string tmpFile = Path.GetTempFileName() + ".dorvelix";
                                // The placeholder's content is the full local path, written to a
                                // new temp file name with the extra extension appended.
                                File.WriteAllText(tmpFile, fileName);

                                // Actually add the invalid attachment now, so that Exchange wont
                                // stop it, then remove it later in the code.
                                string fileNameFM = System.IO.Path.GetFileName(fileName) + ".dorvelix";
                                placeholderAttachment = mailattachments.Add(tmpFile, Outlook.OlAttachmentType.olByValue, 1, fileNameFM);

                                log.WriteLine("added " + fileName + " successfully as " + fileNameFM);
                            }
                            else
                            {
                                log.WriteLine("user cancelled adding attchment");
                                // Returning false lets Outlook's own attach dialog open; files
                                // attached earlier in the loop stay on the mail.
                                return false;
                            }
                            continue;
                        }
                        finally
                        {
                            // Runs on every iteration, the continue paths included, because
                            // finally runs before continue takes effect.
                            Helper.ComRelease(fileAttachment);
                            Helper.ComRelease(placeholderAttachment);
                        }
                    }
                }
                finally
                {
                    Helper.ComRelease(wrapper);
                    Helper.ComRelease(mailattachments);
                }
            }

            return true;
        }

        /// <summary>
        /// Explorer-side intercept of the built-in attach command, used for inline replies in the
        /// reading pane. ActiveInlineResponse is read through late-bound reflection; the as cast
        /// yields null when the result is not a mail item, and HandleAttachment then returns false
        /// so the built-in command runs.
        /// </summary>
        private void adxRibbonCommandExplorer_OnAction(object sender, IRibbonControl control, bool pressed, ADXCancelEventArgs e)
        {
            Outlook.Explorer explorer = this.OutlookApp.ActiveExplorer();
            Outlook.MailItem currMail = explorer.GetType().InvokeMember("ActiveInlineResponse", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.GetProperty, null, explorer, null) as Outlook.MailItem;
            // True stops Outlook's own attach command; false lets it run after this handler.
            e.Cancel = HandleAttachment(currMail);
            Helper.ComRelease(currMail);
            Helper.ComRelease(explorer);
        }

        /// <summary>
        /// Compose-window intercept of the built-in attach command. Without an active inspector, or
        /// after any exception, e.Cancel stays false and Outlook's attach dialog runs as usual.
        /// </summary>
        private void adxRibbonCommand1_OnAction(object sender, IRibbonControl control, bool pressed, ADXCancelEventArgs e)
        {
            Outlook.MailItem currMail = null;
            Outlook.Inspector currInspector = null;
            try
            {
                currInspector = this.OutlookApp.ActiveInspector();

                if (currInspector == null)
                {
                    log.WriteLine("currInspector is not found - showing normal attachment");
                    return;
                }

                // Direct cast, so a non-mail item throws here and the catch logs it.
                currMail = (Outlook.MailItem)currInspector.CurrentItem;
                if(HandleAttachment(currMail))
                {
                    e.Cancel = true;
                }

            }
            catch (Exception x)
            {
                log.Write(x);
            }
            finally
            {
                Helper.ComRelease(currMail);
                Helper.ComRelease(currInspector);
            }
        }

        /// <summary>
        /// Opens the service's sent page through WebUtil, using a relative path.
        /// </summary>
        private void adxRibbonButton_Sent_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            WebUtil.OpenUrl("/sent");
        }

        /// <summary>
        /// Same as the Sent button, with the inbox path.
        /// </summary>
        private void adxRibbonButton_Inbox_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            WebUtil.OpenUrl("/inbox");
        }

        /// <summary>
        /// Attach File button in the compose ribbon. It takes the inspector's mail, releases the
        /// inspector before the file picker opens, and runs CustomAttach.
        /// </summary>
        private void adxRibbonButtonAttach_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            Outlook.Inspector currInspector = this.OutlookApp.ActiveInspector();
            if (currInspector == null)
            {
                log.WriteLine("currInspector is not found - showing normal attachment");
                return;
            }

            Outlook.MailItem mail = (Outlook.MailItem)currInspector.CurrentItem;
            Helper.ComRelease(currInspector);
            CustomAttach(mail);
            Helper.ComRelease(mail);
        }

        /// <summary>
        /// Inline-reply version of Attach File; the mail comes from GetEmailFromInlineReply and is
        /// passed to ComRelease in finally.
        /// </summary>
        private void adxRibbonButtonAttachFromInline_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            Outlook.MailItem mail = null;
            try
            {
                mail = GetEmailFromInlineReply();
                if (mail == null)
                {
                    log.WriteLine("currInspector is not found - showing normal attachment");
                    return;
                }

                CustomAttach(mail);
            }
            finally
            {
                Helper.ComRelease(mail);
            }
        }

        /// <summary>
        /// Inline-reply version of Attach Folder, with the same null check and release as the file
        /// variant.
        /// </summary>
        private void adxRibbonButtonAttachFolderFromInline_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            Outlook.MailItem mail = null;
            try 
            {
                mail = GetEmailFromInlineReply();
                if (mail == null)
                {
                    log.WriteLine("currInspector is not found - cancelling folder attach");
                    return;
                }

                CustomFolderAttach(mail);
            }
            finally
            {
                Helper.ComRelease(mail);
            }
        }

        /// <summary>
        /// Attach Folder button in the compose ribbon; the inspector is released before
        /// CustomFolderAttach opens its folder picker.
        /// </summary>
        private void adxRibbonButtonAttachFolder_OnClick(object sender, IRibbonControl control, bool pressed)
        {
            Outlook.Inspector currInspector = this.OutlookApp.ActiveInspector();
            if (currInspector == null)
            {
                log.WriteLine("currInspector is not found - cancelling folder attach");
                return;
            }

            Outlook.MailItem mail = (Outlook.MailItem)currInspector.CurrentItem;
            Helper.ComRelease(currInspector);
            CustomFolderAttach(mail);
            Helper.ComRelease(mail);
        }

        /// <summary>
        /// Reads the explorer's active inline response by name through reflection and releases the
        /// explorer before returning. The caller owns the returned mail and gets null when the
        /// response is not a mail item.
        /// </summary>
        private Outlook.MailItem GetEmailFromInlineReply()
        {
            Outlook.Explorer explorer = this.OutlookApp.ActiveExplorer();
            Outlook.MailItem mail = explorer.GetType().InvokeMember("ActiveInlineResponse", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.GetProperty, null, explorer, null) as Outlook.MailItem;
            Helper.ComRelease(explorer);
            return mail;
        }

        /// <summary>
        /// Always uses placeholders, whereas HandleAttachment tries a normal attach first. Valid
        /// credentials are required, with the mail's window as the parent of any prompt; then the
        /// sign-in buttons are shown and the user may pick several files.
        /// </summary>
        private void CustomAttach(Outlook.MailItem mail)
        {
            log.WriteLine("CustomAttach - checking if credentials are stored");
            bool logonSuccessful;
            using (WindowWrapper wrapper = new WindowWrapper(mail))
            {
                logonSuccessful = new CredentialsInspector().RequireValidCredentials(settings, wrapper);
            }

            if (logonSuccessful)
            {
                log.WriteLine("Logon successful - proceeed with CustomAttach");
                SetSignedInStatus(true);
                // Marks the mail for Dorvelix handling before the picker opens, so it stays marked
                // even if the user cancels.
                Helper.SetDorvelixEnforceProperty(mail, true);

                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Multiselect = true;
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    log.WriteLine("Checking attachments...");
                    // Each file goes through CustomAttachSingle; an exception after its third
                    // attempt leaves the loop, so the remaining files are not attached.
                    foreach (string filePath in openFileDialog.FileNames)
                    {
                        CustomAttachSingle(mail, filePath);
                    }
                }
                else
                {
                    log.WriteLine("User cancelled CustomAttach.");
                }
            }
            else
            {
                log.WriteLine("login failed or cancelled - cancelling CustomAttach.");
            }
        }

        /// <summary>
        /// Adds one placeholder whose content is filePath and whose name is the file name plus the
        /// extra extension, trying Attachments.Add up to three times. The wait doubles from 99 ms:
        /// fail, wait 99, fail, wait 198, and a third failure is rethrown, for at most 297 ms of
        /// waiting.
        /// </summary>
        static private void CustomAttachSingle(Outlook.MailItem mail, string filePath)
        {
            Outlook.Attachments mailattachments = mail.Attachments;

            // GetTempFileName creates an empty file and returns its name; appending the extension
            // gives a different path, which WriteAllText creates with the source path as its text.
            string tmpFile = Path.GetTempFileName() + ".dorvelix";

            File.WriteAllText(tmpFile, filePath);

            string fileNameFM = Path.GetFileName(filePath) + ".dorvelix";

            // Each attempt fetches its own Attachments object below.
            Helper.ComRelease(mailattachments);

            int timeout = 99;
            const int maxAttempts = 3;
            for (int i = 1; i <= maxAttempts; i++)
            {
                Outlook.Attachment attachment = null;
                try
                {
                    mailattachments = mail.Attachments;
                    // Attachment counts are logged before and after Add, so the log shows whether
                    // a failed attempt still changed the collection.
                    log.WriteLine($"Custom attempt #{i} - there are {mailattachments.Count} attachment(s)");
                    attachment = mailattachments.Add(tmpFile, Outlook.OlAttachmentType.olByValue, 1, fileNameFM);
                    log.WriteLine($"Custom attempt #{i} OK. Added {filePath} as {fileNameFM} and there are {mailattachments.Count} attachment(s).");
                    break;
                }
                catch (Exception ex)
                {
                    log.WriteLine($"Custom attempt #{i} failed - there are {mailattachments.Count} attachment(s).\r\nFile {filePath} as {fileNameFM};\r\nTemp file: {tmpFile}\r\nError: {ex}");
                    // A bare throw keeps the original stack trace for the caller.
                    if (i == maxAttempts) throw;

                    Thread.Sleep(timeout);
                    timeout *= 2;
                }
                finally
                {
                    Helper.ComRelease(attachment);
                    // Runs on success, on failure and on break, so each attempt releases its
                    // objects before the next one fetches new ones.
                    Helper.ComRelease(mailattachments);
                }
            }
        }

        /// <summary>
        /// Adds one ".dorvelixfolder" placeholder holding the folder's full path. Errors are
        /// logged, not rethrown.
        /// </summary>
        private void CustomFolderAttach(Outlook.MailItem mail)
        {
            // Same credential check and enforce marking as CustomAttach, but the picker selects
            // one folder instead of files.
            log.WriteLine("CustomFolderAttach - checking if credentials are stored...");
            bool logonSuccessful;
            using (WindowWrapper wrapper = new WindowWrapper(mail))
            {
                logonSuccessful = new CredentialsInspector().RequireValidCredentials(settings, wrapper);
            }

            if (logonSuccessful)
            {
                log.WriteLine("Logon successful - proceeed with CustomFolderAttach");
                SetSignedInStatus(true);
                Helper.SetDorvelixEnforceProperty(mail, true);

                FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    Outlook.Attachments mailattachments = mail.Attachments;
                    Outlook.Attachment attachment = null;
                    try
                    {
                        DirectoryInfo directory = new DirectoryInfo(folderBrowserDialog.SelectedPath);
                        // The placeholder holds directory.FullName, and its attachment name is the
                        // folder's last path segment plus the folder extension.
                        string tmpFile = Path.GetTempFileName() + ".dorvelixfolder";
                        File.WriteAllText(tmpFile, directory.FullName);
                        attachment = mailattachments.Add(tmpFile, Outlook.OlAttachmentType.olByValue, 1, directory.Name + ".dorvelixfolder");
                        log.WriteLine("Folder " + directory.FullName + " added successfully as " + directory.Name + ".dorvelixfolder");
                    }
                    catch (Exception ex)
                    {
                        // Failures are only logged; the enforce property set above stays on the
                        // mail.
                        log.WriteLine("Error attaching folder " + folderBrowserDialog.SelectedPath + ". Exception: " + ex);
                    }
                    finally
                    {
                        Helper.ComRelease(mailattachments);
                        Helper.ComRelease(attachment);
                    }
                }
                else
                {
                    log.WriteLine("User cancelled CustomFolderAttach.");
                }
            }
            else
            {
                log.WriteLine("login failed or cancelled - cancelling CustomFolderAttach.");
            }

        }
    }
}
