/*
 * Shows a fixed two-button question dialog and records the pressed button in Ans. Each click
 * handler sets Ans and then DialogResult to OK, which closes the modal form. The FormClosing
 * handler turns a user close without a click into Answer1 with OK, so after ShowDialog a caller
 * can read Ans on both of those paths. The label, button texts and layout come from the form's
 * resources through ApplyResources, not from code.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace PrepareFilesForProcessing
{
    public class CustomAsk : Form
    {
        public enum Answer
        {
            Answer1 = 0,
            Answer2 = 1
        }

        private IContainer components = null;
        private System.Windows.Forms.Label lblQuestionText;
        private System.Windows.Forms.Button btnAnswer1;
        private System.Windows.Forms.Button btnAnswer2;

        /// <summary>
        /// Starts as Answer1, so a close that neither handler sets, such as one with a reason other
        /// than UserClosing, leaves Answer1 in place.
        /// </summary>
        public Answer Ans = Answer.Answer1;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CustomAsk));
            this.lblQuestionText = new System.Windows.Forms.Label();
            this.btnAnswer1 = new System.Windows.Forms.Button();
            this.btnAnswer2 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblQuestionText
            // 
            resources.ApplyResources(this.lblQuestionText, "lblQuestionText");
            this.lblQuestionText.Name = "lblQuestionText";
            // 
            // btnAnswer1
            // 
            resources.ApplyResources(this.btnAnswer1, "btnAnswer1");
            this.btnAnswer1.Name = "btnAnswer1";
            this.btnAnswer1.UseVisualStyleBackColor = true;
            this.btnAnswer1.Click += new System.EventHandler(this.btnAnswer1_Click);
            // 
            // btnAnswer2
            // 
            resources.ApplyResources(this.btnAnswer2, "btnAnswer2");
            this.btnAnswer2.Name = "btnAnswer2";
            this.btnAnswer2.UseVisualStyleBackColor = true;
            this.btnAnswer2.Click += new System.EventHandler(this.btnAnswer2_Click);
            // 
            // CustomAsk
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnAnswer2);
            this.Controls.Add(this.btnAnswer1);
            this.Controls.Add(this.lblQuestionText);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CustomAsk";
            this.ShowInTaskbar = false;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CustomAsk_FormClosing);
            this.ResumeLayout(false);

        }

        #endregion

        public CustomAsk()
        {
            InitializeComponent();
        }

        private void btnAnswer1_Click(object sender, EventArgs e)
        {
            Ans = Answer.Answer1;
            // On a modal form, setting DialogResult closes it. FormClosing then sees OK and does
            // not touch Ans.
            this.DialogResult = DialogResult.OK;
        }

        private void btnAnswer2_Click(object sender, EventArgs e)
        {
            Ans = Answer.Answer2;
            this.DialogResult = DialogResult.OK;
        }

        private void CustomAsk_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A close by the user, such as the title-bar button or Alt+F4, counts as Answer1 and
            // still returns OK. Callers therefore get no Cancel from that path. A close after a
            // button click keeps that button's answer (Mono reports it as UserClosing too).
            if (e.CloseReason == CloseReason.UserClosing && this.DialogResult != DialogResult.OK)
            {
                Ans = Answer.Answer1;
                this.DialogResult = DialogResult.OK;
            }
        }
    }
}
