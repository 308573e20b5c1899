namespace GarlaLix
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Security.Principal;
    using System.Threading;
    using System.Windows.Forms;
    using System.Xml.Linq;
    using GarlaLix.Properties;
    using ApolloIMUpdate_Common;

    public class GarlaLixUpdate : Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private string returnMessage = "";
        private string errorMessages;
        private XDocument Config;
        private TextBox textBoxDetails;
        private bool showUI = false;
        private string releaseType = "unknown";
        private bool ranAsAdmin = false;
        private string LogLMISessionName = "unknown";
        private bool Result = true;
        private string NatCode = "unknown";
        private string userName = "unknown";
        private string machineName = "unknown";
        private string InstallerVersion = "version unknown";
        private int ClinSysID = 0;
        private string ClinSysName = "unknown";
        private string SourceConfigDirValue = "NotSet";
        private bool QA = false;
        private string webReference = "UNKNOWN";
        private int retries = 10;
        private string connectionString = "UNKNOWN";

        public GarlaLixUpdate()
        {
            InitializeComponent();
        }

        private void GarlaLixUpdate_Load(object sender, EventArgs e)
        {
            //Check if "showui" argument passed, if so then show UI.
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                if (arg.ToLower().Contains("showui"))
                {
                    this.showUI = true;
                }
                else if (arg.ToLower().Contains("qateam"))
                {
                    this.QA = true;
                }
                else if (arg.ToLower().Contains("retries"))
                {
                    //if it's a bat file then "/retries="
                    try
                    {
                        retries = int.Parse(arg.ToLower().Replace("retries=", ""));
                    }
                    catch
                    {
                        retries = int.Parse(arg.ToLower().Replace("/retries=", ""));
                    }

                }

            }

            if (!showUI)
            {
                this.Visible = false;
                this.ShowIcon = false;
                this.WindowState = FormWindowState.Minimized;
            }
            else
            {
                this.ShowInTaskbar = true;
                this.ShowIcon = true;
                this.WindowState = FormWindowState.Normal;
            }
            //Refresh the UI, so that results can start printing.
            this.Refresh();

            //Get NatCode
            var getNatCode = Common.getNatCode();
            this.NatCode = getNatCode.Item1;
            //Write any Logs produced into the general log.
            LoggingCol(getNatCode.Item2);

            //Get ClinSysID from NatCode file.
            var getClinSysIDReturn = Common.getClinSysID();
            this.ClinSysID = getClinSysIDReturn.Item1;
            //Write any Logs produced into the general log.
            LoggingCol(getClinSysIDReturn.Item2);

            //Get ClinSysName from database
            var getClinSysNameReturn = Common.getClinSysName(this.ClinSysID);
            this.ClinSysName = getClinSysNameReturn.Item1;
            //Write any Logs produced into the general log.
            LoggingCol(getClinSysNameReturn.Item2);

            //Get userName.
            var getUserName = Common.getUserName();
            this.userName = getUserName.Item1;
            //Write any Logs produced into the general log.
            LoggingCol(getUserName.Item2);

            //Get machineName.
            var getMachineName = Common.getMachineName();
            this.machineName = getMachineName.Item1;
            //Write any Logs produced into the general log.
            LoggingCol(getMachineName.Item2);

            //Get Guid we use to Identify each session in the logs.
            var LogLMISessionIDReturn = Common.LogLMISessionID();
            this.LogLMISessionName = LogLMISessionIDReturn.Item1;
            //Write any Logs produced into the general log.
            LoggingCol(LogLMISessionIDReturn.Item2);

            //Check if ran as admin otherwise log - warning cant restart anything when ran not as admin.
            var ranAsAdminReturn = Common.ranAsAdmin();
            this.ranAsAdmin = ranAsAdminReturn.Item1;
            //Write any Logs produced into the general log.
            LoggingCol(ranAsAdminReturn.Item2);

            //Get Installer version and append the name of this installer.
            this.InstallerVersion = Application.ProductVersion + " - GarlaLix update" ;

            //Import XML
            var readXMLconfigReturn = Common.readXMLconfig(Application.ProductName, "GarlaLix");
            this.Config = readXMLconfigReturn.Item1;
            //Write any Logs produced into the general log.
            LoggingCol(readXMLconfigReturn.Item2);

            if (Config.Root != null)
            {

                //Get the release type "dev, test, uat, prod" and if it deserves to run in this NatCode for a certain release type
                var checkVersionReturn = Common.checkVersion(Application.ProductVersion, Config, QA);
                releaseType = checkVersionReturn.Item1;
                //Write any Logs produced into the general log.
                LoggingCol(checkVersionReturn.Item2);

                //Get the web reference for the deliveries service and set at the top so we can use it for other web refs. 
                var getWebReference = Common.getWebReference(Config, releaseType);
                this.webReference = getWebReference.Item1;
                LoggingCol(getWebReference.Item2);

                if (!string.IsNullOrEmpty(checkVersionReturn.Item1))
                {
                    //Only use once - run the commands as per the config xml.
                    Logging("ConfigXml", "About to run commands using the ConfigXml. Please wait....", true, false);
                    runCommandsFromXML(this.Config, this.releaseType, this.ClinSysID, this.NatCode, this.ClinSysName, QA);
                    Logging("ConfigXml", "Running commands using the ConfigXml complete", true, false);
                }
            }
            else
            {
                //Log that the config has no root.
                Logging("ConfigXml", "No root elements were found in the config", false, true);
            }



            WebServiceUpdate();
            //------------------------ Clean up section ------------------

            //We need to close the main form as we have finnished running our GarlaLix update.
            if (!showUI)
            {
                Application.Exit();
                this.Close();
            }
        }

        private void WebServiceUpdate()
        {
            try
            {
                //------------------------ Make call to web service IMKeyDeliverySuccess() to let Linc know how the delivery went ------------------
                //Try and send the message every 30 seconds for a total of 3 times.
                bool dbUpdated = false;
                int webServiceRetries = 3;
                while (!dbUpdated && webServiceRetries > 0)
                {
                    var runWebServiceMethod = Common.IMKeyDeliverySuccess(NatCode, ClinSysID, InstallerVersion, this.returnMessage.Replace("'", "").Replace(Environment.NewLine, " | ") + " END.", this.Result, webReference);
                    dbUpdated = runWebServiceMethod.Item1;
                    LoggingCol(runWebServiceMethod.Item2);
                    webServiceRetries--;

                    if (!dbUpdated)
                    {
                        Thread.Sleep(30000);
                    }
                }


                this.Logging("COMPLETE!", "Overall result = " + this.Result.ToString().Replace("True", "SUCCESS").Replace("False", "FAILED check log"), true, false);

                //Change Title of app to show if success or not.
                this.Text = Application.ProductName + " - Update completed successfully!";
                if (!this.Result)
                {
                    this.Logging("ERRORS listed above are as follows", this.errorMessages, true, false);
                    this.Text = "ALTATEC - Update completed with ERRORS!";
                }


            }
            catch (Exception ex)
            {
                this.Logging("WebServiceUpdate", ex.Message, false, false);

                //We need to close the main form as we have finnished running our service update.
                Application.Exit();
                this.Close();

            }
        }

        private void Logging(string eventStr, string messageStr, bool success, bool returnToDash)
        {
            this.textBoxDetails.Text = this.textBoxDetails.Text + DateTime.Now + " - " + eventStr + ": " + messageStr + Environment.NewLine;
            //Scroll to the bottom of the TextBox
            this.textBoxDetails.SelectionStart = this.textBoxDetails.TextLength;
            this.textBoxDetails.ScrollToCaret();
            //Refresh the screen
            this.Refresh();


            //Write the result to a log.
            try
            {
                //Create log
                string path = Application.StartupPath + @"\ApolloIMUpdate.log";
                if (!File.Exists(path))
                {
                    // Create a file to write to.
                    using (StreamWriter sw = File.CreateText(path))
                    {
                        sw.WriteLine(DateTime.Now + " - Log started");
                    }
                }
                //Append to log
                {
                    using (StreamWriter sw = File.AppendText(path))
                    {
                        if (success)
                        {
                            sw.WriteLine(DateTime.Now + " - " + eventStr + ": " + messageStr);
                        }
                        else
                        {

                            sw.WriteLine(DateTime.Now + " - " + eventStr + ": " + "***FAILED*** " + messageStr);
                            this.errorMessages = this.errorMessages + Environment.NewLine + "-------------------------------------" + DateTime.Now + " - " + eventStr + ": " + "***FAILED*** " + messageStr;
                        }
                    }
                }
            }
            catch{}

            if (returnToDash)
            {
                //Additional functionality if required back fed into Linc.
                if (messageStr.Length > 201)
                {
                    messageStr = messageStr.Substring(0, 200) + "...";
                }
                //Need to have the returnMessage stored separately.
                this.returnMessage = this.returnMessage + eventStr + ": " + messageStr + " | ";
                //varchar Maximum length, just incase the length of the returnMessage somehow gets above 3980 truncate it.
                if (this.returnMessage.Length > 3980) { this.returnMessage = this.returnMessage.Substring(0, 3980); }

            }

            //Keep track of "Result" only store false if it's ever false.
            if (!success)
            {
                this.Result = false;
            }
        }

        private void LoggingCol(Common.LoggingObjCollection loggingCol)
        {
            foreach (Common.LoggingObj loggingObj in loggingCol.ToList())
            {
                Logging(loggingObj.EventStr, loggingObj.MessageStr, loggingObj.Success, loggingObj.ReturnToDash);
                //Refresh the screen
                this.Refresh();
            }
        }

        //This is used to run commands with different release types through an XML.
        public void runCommandsFromXML(XDocument Config, string releaseType, int clinSysID, string practiceCode, string clinSysName, bool QA)
        {
            //"dev, test, uat, prod"
            try
            {

                foreach (XElement element in Config.Descendants("customcommands").Elements("command"))
                {

                    try
                    {
                        if (element.Attribute("releasetype").Value == releaseType.ToLower())
                        {
                            string type = element.Attribute("type").Value;
                            string name = element.Attribute("name").Value;
                            string value1 = element.Attribute("value1").Value;
                            string value2 = element.Attribute("value2").Value;


                            if (type.ToLower().Trim() == "stopservice")
                            {
                                this.Logging("runCommandFromXML", (type + " - " + name), true, false);
                                this.LoggingCol(Common.StopService(name, int.Parse(value1)));
                            }
                            else if (type.ToLower().Trim() == "startservice")
                            {
                                this.Logging("runCommandFromXML", (type + " - " + name), true, false);
                                this.LoggingCol(Common.StartService(name, int.Parse(value1), 60000));
                            }
                            else if (type.ToLower().Trim() == "checkservice")
                            {
                                this.Logging("runCommandFromXML", (type + " - " + name), true, false);
                                this.LoggingCol(Common.checkServiceStatus(name, int.Parse(value1)));
                            }
                            else if (type.ToLower().Trim() == "checkservicestatusfinal")
                            {
                                this.Logging("runCommandFromXML", (type + " - " + name), true, false);
                                this.LoggingCol(Common.checkServiceStatusFinal(name, int.Parse(value1), 60000));
                            }
                            else if (type.ToLower().Trim() == "uninstallservice")
                            {
                                this.Logging("runCommandFromXML", (type + " - " + name), true, false);
                                this.LoggingCol(Common.UninstallService(name));
                            }
                            else if (type.ToLower().Trim() == "installservice")
                            {
                                this.Logging("runCommandFromXML", (type + " - " + name), true, false);
                                this.LoggingCol(Common.InstallService(name, value1));
                            }
                            else if (type.ToLower().Trim() == "downloadfiles")
                            {
                                this.Logging("runCommandFromXML", (type + " - " + name), true, false);
                                this.LoggingCol(Common.downloadFiles(Config, releaseType, ""));
                            }
                            else if (type.ToLower().Trim() == "updateregulatorlteconfigaws")
                            {
                                this.Logging("runCommandFromXML", (type + " - " + name), true, false);
                                this.LoggingCol(Common.updateRegulatorLteConfigAWS(Config, releaseType, practiceCode));
                            }
                            else if (type.ToLower().Trim() == "runcustomsqlfromxml")
                            {
                                this.Logging("runCommandFromXML", (type + " - " + name), true, false);
                                this.LoggingCol(Common.runCustomSQLFromXML(Config, releaseType, value1, clinSysID));
                            }
                            else if (type.ToLower().Trim() == "restartpostgres")
                            {
                                this.Logging("runCommandFromXML", (type + " - " + name), true, false);
                                this.LoggingCol(Common.restartPostGres());
                            }
                            else if (type.ToLower().Trim() == "updateregulatorconfigaws")
                            {
                                this.Logging("runCommandFromXML", (type + " - " + name), true, false);
                                this.LoggingCol(Common.updateRegulatorConfigAWS(Config, releaseType, practiceCode));
                            }
                            else if (type.ToLower().Trim() == "apolloadc")
                            {
                                this.Logging("runCommandFromXML", (type + " - " + name), true, false);
                                this.LoggingCol(Common.apolloADC(releaseType));
                            }
                            else if (type.ToLower().Trim() == "apolloguardian")
                            {
                                this.Logging("runCommandFromXML", (type + " - " + name), true, false);
                                this.LoggingCol(Common.apolloGuardian(releaseType));
                            }
                            else if (type.ToLower().Trim() == "checka3status")
                            {
                                this.Logging("runCommandFromXML", (type + " - " + name), true, false);
                                this.LoggingCol(Common.checkA3Status());
                            }
                            else if (type.ToLower().Trim() == "rundownloadedpgsqlfiles")
                            {
                                this.Logging("runCommandFromXML", (type + " - " + name), true, false);
                                this.LoggingCol(Common.runDownloadedPGSQLFiles(Config, releaseType, clinSysName, clinSysID, QA, 5432));
                            }
                            else
                            {
                                this.Logging("runCommandFromXML", "FAILED: " + "Unknown type of '" + type + "'", false, true);
                            }



                        }

                    }
                    catch (Exception ex)
                    {
                        this.Logging("runCommandFromXML", "There was an error with this xml entry: " + ex.Message, false, true);
                    }



                }
            }
            catch (Exception ex)
            {
                this.Logging("runCommandFromXML", "FAILED: " + ex.Message, false, true);
            }

        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GarlaLixUpdate));
            this.textBoxDetails = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // textBoxDetails
            // 
            this.textBoxDetails.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right));
            this.textBoxDetails.Location = new System.Drawing.Point(12, 12);
            this.textBoxDetails.MaxLength = 3276700;
            this.textBoxDetails.Multiline = true;
            this.textBoxDetails.Name = "textBoxDetails";
            this.textBoxDetails.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxDetails.Size = new System.Drawing.Size(1036, 364);
            this.textBoxDetails.TabIndex = 0;
            // 
            // GarlaLixUpdate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1060, 388);
            this.Controls.Add(this.textBoxDetails);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "GarlaLixUpdate";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "GarlaLix - Updating Apollo software. Please wait...";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.GarlaLixUpdate_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }


        #endregion

    }
}
