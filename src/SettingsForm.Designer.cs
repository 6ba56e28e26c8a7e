using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SollaBex
{
    partial class SettingsForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SettingsForm));
            this.AfterPrintActionCbo = new System.Windows.Forms.ComboBox();
            this.AfterPrintActionDescriptionLbl = new System.Windows.Forms.Label();
            this.AfterPrintActionGb = new System.Windows.Forms.GroupBox();
            this.BaseDescriptionLbl = new System.Windows.Forms.Label();
            this.OkBtn = new System.Windows.Forms.Button();
            this.BeforePrintActionGb = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.BeforePrintActionCbo = new System.Windows.Forms.ComboBox();
            this.BeforePrintActionDescriptionLbl = new System.Windows.Forms.Label();
            this.PrintPasterChkBx = new System.Windows.Forms.CheckBox();
            this.AfterPrintActionGb.SuspendLayout();
            this.BeforePrintActionGb.SuspendLayout();
            this.SuspendLayout();
            // 
            // AfterPrintActionCbo
            // 
            this.AfterPrintActionCbo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.AfterPrintActionCbo.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.AfterPrintActionCbo.FormattingEnabled = true;
            this.AfterPrintActionCbo.Items.AddRange(new object[] {
            "None",
            "Down Arrow Key",
            "Right Arrow Key",
            "Enter Key",
            "Tab Key"});
            this.AfterPrintActionCbo.Location = new System.Drawing.Point(9, 51);
            this.AfterPrintActionCbo.Name = "AfterPrintActionCbo";
            this.AfterPrintActionCbo.Size = new System.Drawing.Size(173, 24);
            this.AfterPrintActionCbo.TabIndex = 0;
            this.AfterPrintActionCbo.SelectedIndexChanged += new System.EventHandler(this.AfterPrintActionCbx_SelectedIndexChanged);
            // 
            // AfterPrintActionDescriptionLbl
            // 
            this.AfterPrintActionDescriptionLbl.AutoSize = true;
            this.AfterPrintActionDescriptionLbl.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.AfterPrintActionDescriptionLbl.Location = new System.Drawing.Point(203, 54);
            this.AfterPrintActionDescriptionLbl.Name = "AfterPrintActionDescriptionLbl";
            this.AfterPrintActionDescriptionLbl.Size = new System.Drawing.Size(79, 17);
            this.AfterPrintActionDescriptionLbl.TabIndex = 2;
            this.AfterPrintActionDescriptionLbl.Text = "Description";
            // 
            // AfterPrintActionGb
            // 
            this.AfterPrintActionGb.Controls.Add(this.BaseDescriptionLbl);
            this.AfterPrintActionGb.Controls.Add(this.AfterPrintActionCbo);
            this.AfterPrintActionGb.Controls.Add(this.AfterPrintActionDescriptionLbl);
            this.AfterPrintActionGb.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.AfterPrintActionGb.Location = new System.Drawing.Point(25, 124);
            this.AfterPrintActionGb.Name = "AfterPrintActionGb";
            this.AfterPrintActionGb.Size = new System.Drawing.Size(500, 86);
            this.AfterPrintActionGb.TabIndex = 3;
            this.AfterPrintActionGb.TabStop = false;
            this.AfterPrintActionGb.Text = "Action after data sending";
            // 
            // BaseDescriptionLbl
            // 
            this.BaseDescriptionLbl.AutoSize = true;
            this.BaseDescriptionLbl.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.BaseDescriptionLbl.Location = new System.Drawing.Point(6, 27);
            this.BaseDescriptionLbl.Name = "BaseDescriptionLbl";
            this.BaseDescriptionLbl.Size = new System.Drawing.Size(279, 17);
            this.BaseDescriptionLbl.TabIndex = 3;
            this.BaseDescriptionLbl.Text = "Select the action to take after sending data";
            // 
            // OkBtn
            // 
            this.OkBtn.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.OkBtn.Location = new System.Drawing.Point(445, 290);
            this.OkBtn.Name = "OkBtn";
            this.OkBtn.Size = new System.Drawing.Size(75, 23);
            this.OkBtn.TabIndex = 4;
            this.OkBtn.Text = "Ok";
            this.OkBtn.UseVisualStyleBackColor = true;
            this.OkBtn.Click += new System.EventHandler(this.OkBtn_OnClick);
            // 
            // BeforePrintActionGb
            // 
            this.BeforePrintActionGb.Controls.Add(this.label1);
            this.BeforePrintActionGb.Controls.Add(this.BeforePrintActionCbo);
            this.BeforePrintActionGb.Controls.Add(this.BeforePrintActionDescriptionLbl);
            this.BeforePrintActionGb.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.BeforePrintActionGb.Location = new System.Drawing.Point(25, 24);
            this.BeforePrintActionGb.Name = "BeforePrintActionGb";
            this.BeforePrintActionGb.Size = new System.Drawing.Size(500, 86);
            this.BeforePrintActionGb.TabIndex = 5;
            this.BeforePrintActionGb.TabStop = false;
            this.BeforePrintActionGb.Text = "Action before data sending";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(6, 27);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(291, 17);
            this.label1.TabIndex = 3;
            this.label1.Text = "Select the action to take before sending data";
            // 
            // BeforePrintActionCbo
            // 
            this.BeforePrintActionCbo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.BeforePrintActionCbo.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.BeforePrintActionCbo.FormattingEnabled = true;
            this.BeforePrintActionCbo.Items.AddRange(new object[] {
            "None",
            "Insert"});
            this.BeforePrintActionCbo.Location = new System.Drawing.Point(9, 51);
            this.BeforePrintActionCbo.Name = "BeforePrintActionCbo";
            this.BeforePrintActionCbo.Size = new System.Drawing.Size(173, 24);
            this.BeforePrintActionCbo.TabIndex = 0;
            this.BeforePrintActionCbo.SelectedIndexChanged += new System.EventHandler(this.BeforePrintActionCbo_SelectedIndexChanged);
            // 
            // BeforePrintActionDescriptionLbl
            // 
            this.BeforePrintActionDescriptionLbl.AutoSize = true;
            this.BeforePrintActionDescriptionLbl.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.BeforePrintActionDescriptionLbl.Location = new System.Drawing.Point(203, 54);
            this.BeforePrintActionDescriptionLbl.Name = "BeforePrintActionDescriptionLbl";
            this.BeforePrintActionDescriptionLbl.Size = new System.Drawing.Size(79, 17);
            this.BeforePrintActionDescriptionLbl.TabIndex = 2;
            this.BeforePrintActionDescriptionLbl.Text = "Description";
            // 
            // PrintPasterChkBx
            // 
            this.PrintPasterChkBx.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F);
            this.PrintPasterChkBx.Location = new System.Drawing.Point(25, 225);
            this.PrintPasterChkBx.MaximumSize = new System.Drawing.Size(500, 0);
            this.PrintPasterChkBx.MinimumSize = new System.Drawing.Size(0, 60);
            this.PrintPasterChkBx.Name = "PrintPasterChkBx";
            this.PrintPasterChkBx.Padding = new System.Windows.Forms.Padding(5);
            this.PrintPasterChkBx.Size = new System.Drawing.Size(500, 60);
            this.PrintPasterChkBx.TabIndex = 6;
            this.PrintPasterChkBx.Text = "Print values by pasting them. If unchecked values will be written character by character.";
            this.PrintPasterChkBx.UseVisualStyleBackColor = true;
            this.PrintPasterChkBx.CheckedChanged += new System.EventHandler(this.PrintPasterChkBx_CheckedChanged);
            // 
            // SettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(550, 326);
            this.Controls.Add(this.PrintPasterChkBx);
            this.Controls.Add(this.BeforePrintActionGb);
            this.Controls.Add(this.OkBtn);
            this.Controls.Add(this.AfterPrintActionGb);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SettingsForm";
            this.Text = "Settings";
            this.AfterPrintActionGb.ResumeLayout(false);
            this.AfterPrintActionGb.PerformLayout();
            this.BeforePrintActionGb.ResumeLayout(false);
            this.BeforePrintActionGb.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.ComboBox AfterPrintActionCbo;
        private System.Windows.Forms.Label AfterPrintActionDescriptionLbl;
        private System.Windows.Forms.GroupBox AfterPrintActionGb;
        private System.Windows.Forms.Button OkBtn;
        private System.Windows.Forms.Label BaseDescriptionLbl;
        private System.Windows.Forms.GroupBox BeforePrintActionGb;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox BeforePrintActionCbo;
        private System.Windows.Forms.Label BeforePrintActionDescriptionLbl;
        private System.Windows.Forms.CheckBox PrintPasterChkBx;
    }
}
