/*
 * Fixed-size, centred dialog holding an image, two labels and a progress bar; it sets up the
 * layout only and has no behaviour of its own.
 */
using System.Windows.Forms;

namespace AutoUpdate
{
    public class Form1 : Form
    {
        internal PictureBox PictureBox1;

        internal Label Label1;

        internal Label Label2;

        internal ProgressBar ProgressBar1;

        public Form1()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.PictureBox1 = new System.Windows.Forms.PictureBox();
            this.Label1 = new System.Windows.Forms.Label();
            this.Label2 = new System.Windows.Forms.Label();
            this.ProgressBar1 = new System.Windows.Forms.ProgressBar();
            ((System.ComponentModel.ISupportInitialize)(this.PictureBox1)).BeginInit();
            this.SuspendLayout();
            //
            // PictureBox1
            //
            this.PictureBox1.Location = new System.Drawing.Point(12, 12);
            this.PictureBox1.Name = "PictureBox1";
            this.PictureBox1.Size = new System.Drawing.Size(64, 64);
            this.PictureBox1.TabIndex = 0;
            this.PictureBox1.TabStop = false;
            //
            // Label1
            //
            this.Label1.Location = new System.Drawing.Point(88, 12);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(300, 30);
            this.Label1.TabIndex = 1;
            //
            // Label2
            //
            this.Label2.Location = new System.Drawing.Point(88, 46);
            this.Label2.Name = "Label2";
            this.Label2.Size = new System.Drawing.Size(300, 30);
            this.Label2.TabIndex = 2;
            //
            // ProgressBar1
            //
            this.ProgressBar1.Location = new System.Drawing.Point(12, 88);
            this.ProgressBar1.Name = "ProgressBar1";
            this.ProgressBar1.Size = new System.Drawing.Size(376, 20);
            this.ProgressBar1.TabIndex = 3;
            //
            // Form1
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(400, 120);
            this.Controls.Add(this.PictureBox1);
            this.Controls.Add(this.Label1);
            this.Controls.Add(this.Label2);
            this.Controls.Add(this.ProgressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "AutoUpdate";
            ((System.ComponentModel.ISupportInitialize)(this.PictureBox1)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
