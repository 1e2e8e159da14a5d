namespace tfcSocket
{
    partial class frmSocket
    {
        /// <summary>
        /// Variable del diseñador requerida.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Limpiar los recursos que se estén usando.
        /// </summary>
        /// <param name="disposing">true si los recursos administrados se deben eliminar; false en caso contrario.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        /// <summary>
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido del método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            this.edtIP = new System.Windows.Forms.TextBox();
            this.lblIP = new System.Windows.Forms.Label();
            this.lblPort = new System.Windows.Forms.Label();
            this.edtPort = new System.Windows.Forms.TextBox();
            this.btnConectar = new System.Windows.Forms.Button();
            this.btnDesconectar = new System.Windows.Forms.Button();
            this.lbxLog = new System.Windows.Forms.ListBox();
            this.btnLimpiar = new System.Windows.Forms.Button();
            this.btnAccion1 = new System.Windows.Forms.Button();
            this.btnAccion2 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // edtIP
            // 
            this.edtIP.Location = new System.Drawing.Point(63, 16);
            this.edtIP.Name = "edtIP";
            this.edtIP.Size = new System.Drawing.Size(100, 20);
            this.edtIP.TabIndex = 0;
            this.edtIP.Text = "172.26.0.41";
            // 
            // lblIP
            // 
            this.lblIP.AutoSize = true;
            this.lblIP.Location = new System.Drawing.Point(9, 19);
            this.lblIP.Name = "lblIP";
            this.lblIP.Size = new System.Drawing.Size(48, 13);
            this.lblIP.TabIndex = 1;
            this.lblIP.Text = "IP Host :";
            // 
            // lblPort
            // 
            this.lblPort.AutoSize = true;
            this.lblPort.Location = new System.Drawing.Point(9, 45);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(32, 13);
            this.lblPort.TabIndex = 3;
            this.lblPort.Text = "Port :";
            // 
            // edtPort
            // 
            this.edtPort.Location = new System.Drawing.Point(63, 42);
            this.edtPort.Name = "edtPort";
            this.edtPort.Size = new System.Drawing.Size(100, 20);
            this.edtPort.TabIndex = 2;
            this.edtPort.Text = "9002";
            // 
            // btnConectar
            // 
            this.btnConectar.Location = new System.Drawing.Point(241, 14);
            this.btnConectar.Name = "btnConectar";
            this.btnConectar.Size = new System.Drawing.Size(141, 23);
            this.btnConectar.TabIndex = 4;
            this.btnConectar.Text = "Connectar";
            this.btnConectar.UseVisualStyleBackColor = true;
            this.btnConectar.Click += new System.EventHandler(this.btnConectar_Click);
            // 
            // btnDesconectar
            // 
            this.btnDesconectar.Location = new System.Drawing.Point(241, 40);
            this.btnDesconectar.Name = "btnDesconectar";
            this.btnDesconectar.Size = new System.Drawing.Size(141, 23);
            this.btnDesconectar.TabIndex = 5;
            this.btnDesconectar.Text = "Desconnectar";
            this.btnDesconectar.UseVisualStyleBackColor = true;
            this.btnDesconectar.Click += new System.EventHandler(this.btnDesconectar_Click);
            // 
            // lbxLog
            // 
            this.lbxLog.FormattingEnabled = true;
            this.lbxLog.Location = new System.Drawing.Point(12, 75);
            this.lbxLog.Name = "lbxLog";
            this.lbxLog.ScrollAlwaysVisible = true;
            this.lbxLog.Size = new System.Drawing.Size(714, 355);
            this.lbxLog.TabIndex = 6;
            // 
            // btnLimpiar
            // 
            this.btnLimpiar.Location = new System.Drawing.Point(388, 14);
            this.btnLimpiar.Name = "btnLimpiar";
            this.btnLimpiar.Size = new System.Drawing.Size(141, 23);
            this.btnLimpiar.TabIndex = 7;
            this.btnLimpiar.Text = "Netejar";
            this.btnLimpiar.UseVisualStyleBackColor = true;
            this.btnLimpiar.Click += new System.EventHandler(this.btnLimpiar_Click);
            // 
            // btnAccion1
            // 
            this.btnAccion1.Location = new System.Drawing.Point(585, 14);
            this.btnAccion1.Name = "btnAccion1";
            this.btnAccion1.Size = new System.Drawing.Size(141, 23);
            this.btnAccion1.TabIndex = 8;
            this.btnAccion1.Text = "Acció 1";
            this.btnAccion1.UseVisualStyleBackColor = true;
            this.btnAccion1.Click += new System.EventHandler(this.btnAccion1_Click);
            // 
            // btnAccion2
            // 
            this.btnAccion2.Location = new System.Drawing.Point(585, 39);
            this.btnAccion2.Name = "btnAccion2";
            this.btnAccion2.Size = new System.Drawing.Size(141, 23);
            this.btnAccion2.TabIndex = 9;
            this.btnAccion2.Text = "Acció 2";
            this.btnAccion2.UseVisualStyleBackColor = true;
            this.btnAccion2.Click += new System.EventHandler(this.btnAccion2_Click);
            // 
            // frmSocket
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(735, 442);
            this.Controls.Add(this.btnAccion2);
            this.Controls.Add(this.btnAccion1);
            this.Controls.Add(this.btnLimpiar);
            this.Controls.Add(this.lbxLog);
            this.Controls.Add(this.btnDesconectar);
            this.Controls.Add(this.btnConectar);
            this.Controls.Add(this.lblPort);
            this.Controls.Add(this.edtPort);
            this.Controls.Add(this.lblIP);
            this.Controls.Add(this.edtIP);
            this.Name = "frmSocket";
            this.Text = "TFC Sockets";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
