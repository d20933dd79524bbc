namespace Punto_de_Venta.pedidos
{
    partial class nuevoPedido
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        public System.Windows.Forms.DataGridView dataGridView1;
        private System.Windows.Forms.TextBox tbx_venta;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Label label3;
        public System.Windows.Forms.TextBox tbx_idproduct;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.TextBox tbx_total;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem agregarProductoToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem venderToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aumentarProductoToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem disminuirProductoToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem eliminarProductoToolStripMenuItem;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Button button4;
        private System.Windows.Forms.Label label2;
        public System.Windows.Forms.TextBox tbx_nombre;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.Label label5;
        public System.Windows.Forms.TextBox tbx_rfc;
        private System.Windows.Forms.Button button5;
        private System.Windows.Forms.ToolStripMenuItem verVentasToolStripMenuItem;
        private System.Windows.Forms.Label lbl_persona;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.TextBox tbx_iva;
        private System.Windows.Forms.RichTextBox richTextBox1;
        private niceTab niceTab1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox tbx_descuento;
        private System.Windows.Forms.DataGridViewTextBoxColumn ID;
        private System.Windows.Forms.DataGridViewTextBoxColumn Nombre;
        private System.Windows.Forms.DataGridViewTextBoxColumn Precio;
        private System.Windows.Forms.DataGridViewTextBoxColumn Cantidad;
        private System.Windows.Forms.DataGridViewTextBoxColumn Subtotal;
        private System.Windows.Forms.DataGridViewTextBoxColumn Medida;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox tbx_subtotal2;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button button6;
        private System.Windows.Forms.TextBox tbx_xml;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.TextBox tbx_subtotal;
        private System.Windows.Forms.DataGridViewComboBoxColumn ColIVA;
        private System.Windows.Forms.DataGridViewTextBoxColumn ClaveProducto;
        private System.Windows.Forms.DataGridViewTextBoxColumn Descuento;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.ComboBox cbx_MetodoPago;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.TextBox tbx_tipoCambio;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.ComboBox cbx_moneda;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.TextBox tbx_noCuenta;
        private System.Windows.Forms.TextBox tbx_condicionesPago;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.ComboBox cbx_FormaPago;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.ComboBox cbx_usoCfdi;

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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(nuevoPedido));
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            this.tbx_venta = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.tbx_idproduct = new System.Windows.Forms.TextBox();
            this.tbx_total = new System.Windows.Forms.TextBox();
            this.button3 = new System.Windows.Forms.Button();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.agregarProductoToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.venderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aumentarProductoToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.disminuirProductoToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.eliminarProductoToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.verVentasToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.lbl_persona = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.tbx_rfc = new System.Windows.Forms.TextBox();
            this.button5 = new System.Windows.Forms.Button();
            this.button4 = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.tbx_nombre = new System.Windows.Forms.TextBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.button2 = new System.Windows.Forms.Button();
            this.label9 = new System.Windows.Forms.Label();
            this.tbx_iva = new System.Windows.Forms.TextBox();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.tbx_descuento = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.tbx_subtotal2 = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.button6 = new System.Windows.Forms.Button();
            this.tbx_xml = new System.Windows.Forms.TextBox();
            this.label12 = new System.Windows.Forms.Label();
            this.tbx_subtotal = new System.Windows.Forms.TextBox();
            this.niceTab1 = new Punto_de_Venta.niceTab();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.ID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Nombre = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Precio = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Cantidad = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Subtotal = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Descuento = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Medida = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ColIVA = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.ClaveProducto = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.panel2 = new System.Windows.Forms.Panel();
            this.cbx_MetodoPago = new System.Windows.Forms.ComboBox();
            this.label11 = new System.Windows.Forms.Label();
            this.tbx_tipoCambio = new System.Windows.Forms.TextBox();
            this.label13 = new System.Windows.Forms.Label();
            this.cbx_moneda = new System.Windows.Forms.ComboBox();
            this.label17 = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.tbx_noCuenta = new System.Windows.Forms.TextBox();
            this.tbx_condicionesPago = new System.Windows.Forms.TextBox();
            this.label15 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label14 = new System.Windows.Forms.Label();
            this.label18 = new System.Windows.Forms.Label();
            this.cbx_FormaPago = new System.Windows.Forms.ComboBox();
            this.label20 = new System.Windows.Forms.Label();
            this.cbx_usoCfdi = new System.Windows.Forms.ComboBox();
            this.menuStrip1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.niceTab1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.panel2.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tbx_venta
            // 
            this.tbx_venta.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbx_venta.Location = new System.Drawing.Point(282, 66);
            this.tbx_venta.Name = "tbx_venta";
            this.tbx_venta.Size = new System.Drawing.Size(76, 22);
            this.tbx_venta.TabIndex = 1;
            this.tbx_venta.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbx_venta_KeyDown);
            this.tbx_venta.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbx_venta_KeyPress);
            this.tbx_venta.KeyUp += new System.Windows.Forms.KeyEventHandler(this.tbx_venta_KeyUp);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(279, 50);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(60, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "No. Pedido";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(12, 106);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(90, 13);
            this.label3.TabIndex = 7;
            this.label3.Text = "Agregar Producto";
            // 
            // tbx_idproduct
            // 
            this.tbx_idproduct.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbx_idproduct.Location = new System.Drawing.Point(15, 122);
            this.tbx_idproduct.MaxLength = 30;
            this.tbx_idproduct.Name = "tbx_idproduct";
            this.tbx_idproduct.Size = new System.Drawing.Size(130, 22);
            this.tbx_idproduct.TabIndex = 4;
            this.tbx_idproduct.TextChanged += new System.EventHandler(this.tbx_idproduct_TextChanged);
            this.tbx_idproduct.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbx_idproduct_KeyDown);
            this.tbx_idproduct.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbx_idproduct_KeyPress);
            // 
            // tbx_total
            // 
            this.tbx_total.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.tbx_total.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.tbx_total.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tbx_total.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbx_total.Location = new System.Drawing.Point(839, 303);
            this.tbx_total.Name = "tbx_total";
            this.tbx_total.ReadOnly = true;
            this.tbx_total.Size = new System.Drawing.Size(178, 38);
            this.tbx_total.TabIndex = 13;
            this.tbx_total.Text = "0.00";
            this.tbx_total.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.tbx_total.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbx_total_KeyDown);
            this.tbx_total.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbx_total_KeyPress);
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(181, 121);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(60, 22);
            this.button3.TabIndex = 5;
            this.button3.Text = "Agregar";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            this.button3.KeyDown += new System.Windows.Forms.KeyEventHandler(this.button3_KeyDown);
            this.button3.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.button3_KeyPress);
            // 
            // menuStrip1
            // 
            this.menuStrip1.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.agregarProductoToolStripMenuItem,
            this.venderToolStripMenuItem,
            this.aumentarProductoToolStripMenuItem,
            this.disminuirProductoToolStripMenuItem,
            this.eliminarProductoToolStripMenuItem,
            this.verVentasToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(1214, 24);
            this.menuStrip1.TabIndex = 12;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // agregarProductoToolStripMenuItem
            // 
            this.agregarProductoToolStripMenuItem.Name = "agregarProductoToolStripMenuItem";
            this.agregarProductoToolStripMenuItem.Size = new System.Drawing.Size(84, 20);
            this.agregarProductoToolStripMenuItem.Text = "Agregar (F5)";
            this.agregarProductoToolStripMenuItem.Click += new System.EventHandler(this.agregarProductoToolStripMenuItem_Click);
            // 
            // venderToolStripMenuItem
            // 
            this.venderToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("venderToolStripMenuItem.Image")));
            this.venderToolStripMenuItem.Name = "venderToolStripMenuItem";
            this.venderToolStripMenuItem.Size = new System.Drawing.Size(104, 20);
            this.venderToolStripMenuItem.Text = "Registrar (F6)";
            this.venderToolStripMenuItem.Click += new System.EventHandler(this.venderToolStripMenuItem_Click);
            // 
            // aumentarProductoToolStripMenuItem
            // 
            this.aumentarProductoToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("aumentarProductoToolStripMenuItem.Image")));
            this.aumentarProductoToolStripMenuItem.Name = "aumentarProductoToolStripMenuItem";
            this.aumentarProductoToolStripMenuItem.Size = new System.Drawing.Size(163, 20);
            this.aumentarProductoToolStripMenuItem.Text = "Aumentar Producto (F7)";
            this.aumentarProductoToolStripMenuItem.Click += new System.EventHandler(this.aumentarProductoToolStripMenuItem_Click);
            // 
            // disminuirProductoToolStripMenuItem
            // 
            this.disminuirProductoToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("disminuirProductoToolStripMenuItem.Image")));
            this.disminuirProductoToolStripMenuItem.Name = "disminuirProductoToolStripMenuItem";
            this.disminuirProductoToolStripMenuItem.Size = new System.Drawing.Size(161, 20);
            this.disminuirProductoToolStripMenuItem.Text = "Disminuir Producto (F8)";
            this.disminuirProductoToolStripMenuItem.Click += new System.EventHandler(this.disminuirProductoToolStripMenuItem_Click);
            // 
            // eliminarProductoToolStripMenuItem
            // 
            this.eliminarProductoToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("eliminarProductoToolStripMenuItem.Image")));
            this.eliminarProductoToolStripMenuItem.Name = "eliminarProductoToolStripMenuItem";
            this.eliminarProductoToolStripMenuItem.Size = new System.Drawing.Size(153, 20);
            this.eliminarProductoToolStripMenuItem.Text = "Eliminar Producto (F9)";
            this.eliminarProductoToolStripMenuItem.Click += new System.EventHandler(this.eliminarProductoToolStripMenuItem_Click);
            // 
            // verVentasToolStripMenuItem
            // 
            this.verVentasToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("verVentasToolStripMenuItem.Image")));
            this.verVentasToolStripMenuItem.Name = "verVentasToolStripMenuItem";
            this.verVentasToolStripMenuItem.Size = new System.Drawing.Size(143, 20);
            this.verVentasToolStripMenuItem.Text = "Consulta de pedidos";
            this.verVentasToolStripMenuItem.Click += new System.EventHandler(this.verVentasToolStripMenuItem_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.lbl_persona);
            this.groupBox2.Controls.Add(this.label5);
            this.groupBox2.Controls.Add(this.label7);
            this.groupBox2.Controls.Add(this.tbx_rfc);
            this.groupBox2.Controls.Add(this.button5);
            this.groupBox2.Controls.Add(this.button4);
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.tbx_nombre);
            this.groupBox2.Location = new System.Drawing.Point(850, 40);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(352, 128);
            this.groupBox2.TabIndex = 7;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Datos del Cliente";
            this.groupBox2.Enter += new System.EventHandler(this.groupBox2_Enter);
            // 
            // lbl_persona
            // 
            this.lbl_persona.AutoSize = true;
            this.lbl_persona.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbl_persona.Location = new System.Drawing.Point(56, 66);
            this.lbl_persona.Name = "lbl_persona";
            this.lbl_persona.Size = new System.Drawing.Size(0, 13);
            this.lbl_persona.TabIndex = 17;
            this.lbl_persona.Click += new System.EventHandler(this.lbl_persona_Click);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label5.Location = new System.Drawing.Point(119, 31);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(28, 13);
            this.label5.TabIndex = 16;
            this.label5.Text = "RFC";
            this.label5.Click += new System.EventHandler(this.label5_Click);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label7.Location = new System.Drawing.Point(1, 67);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(49, 13);
            this.label7.TabIndex = 18;
            this.label7.Text = "Persona:";
            this.label7.Click += new System.EventHandler(this.label7_Click);
            // 
            // tbx_rfc
            // 
            this.tbx_rfc.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbx_rfc.Location = new System.Drawing.Point(153, 27);
            this.tbx_rfc.MaxLength = 30;
            this.tbx_rfc.Name = "tbx_rfc";
            this.tbx_rfc.Size = new System.Drawing.Size(164, 22);
            this.tbx_rfc.TabIndex = 6;
            this.tbx_rfc.TextChanged += new System.EventHandler(this.tbx_rfc_TextChanged);
            this.tbx_rfc.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbx_rfc_KeyDown);
            this.tbx_rfc.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbx_rfc_KeyPress);
            // 
            // button5
            // 
            this.button5.Location = new System.Drawing.Point(292, 82);
            this.button5.Name = "button5";
            this.button5.Size = new System.Drawing.Size(53, 22);
            this.button5.TabIndex = 9;
            this.button5.Text = "Detalles";
            this.button5.UseVisualStyleBackColor = true;
            this.button5.Click += new System.EventHandler(this.button5_Click);
            this.button5.KeyDown += new System.Windows.Forms.KeyEventHandler(this.button5_KeyDown);
            this.button5.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.button5_KeyPress);
            // 
            // button4
            // 
            this.button4.Location = new System.Drawing.Point(321, 27);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(24, 21);
            this.button4.TabIndex = 7;
            this.button4.Text = "...";
            this.toolTip1.SetToolTip(this.button4, "Agregar Cliente");
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new System.EventHandler(this.button4_Click);
            this.button4.KeyDown += new System.Windows.Forms.KeyEventHandler(this.button4_KeyDown);
            this.button4.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.button4_KeyPress);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(170, 66);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(118, 13);
            this.label2.TabIndex = 10;
            this.label2.Text = "Nombre / Razón Social";
            this.label2.Click += new System.EventHandler(this.label2_Click);
            // 
            // tbx_nombre
            // 
            this.tbx_nombre.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbx_nombre.Location = new System.Drawing.Point(6, 82);
            this.tbx_nombre.MaxLength = 30;
            this.tbx_nombre.Name = "tbx_nombre";
            this.tbx_nombre.Size = new System.Drawing.Size(282, 22);
            this.tbx_nombre.TabIndex = 8;
            this.tbx_nombre.TextChanged += new System.EventHandler(this.tbx_nombre_TextChanged);
            this.tbx_nombre.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbx_nombre_KeyDown);
            this.tbx_nombre.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbx_nombre_KeyPress);
            // 
            // button2
            // 
            this.button2.FlatAppearance.BorderColor = System.Drawing.Color.Black;
            this.button2.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.button2.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.button2.Location = new System.Drawing.Point(151, 122);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(24, 21);
            this.button2.TabIndex = 4;
            this.button2.Text = "...";
            this.toolTip1.SetToolTip(this.button2, "Agregar Producto");
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            this.button2.KeyDown += new System.Windows.Forms.KeyEventHandler(this.button2_KeyDown);
            this.button2.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.button2_KeyPress);
            // 
            // label9
            // 
            this.label9.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(878, 215);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(24, 13);
            this.label9.TabIndex = 45;
            this.label9.Text = "IVA";
            // 
            // tbx_iva
            // 
            this.tbx_iva.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.tbx_iva.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbx_iva.Location = new System.Drawing.Point(909, 207);
            this.tbx_iva.Name = "tbx_iva";
            this.tbx_iva.ReadOnly = true;
            this.tbx_iva.Size = new System.Drawing.Size(108, 26);
            this.tbx_iva.TabIndex = 10;
            this.tbx_iva.Text = "0.00";
            this.tbx_iva.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.tbx_iva.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbx_iva_KeyDown);
            this.tbx_iva.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbx_iva_KeyPress);
            // 
            // richTextBox1
            // 
            this.richTextBox1.Font = new System.Drawing.Font("Consolas", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.richTextBox1.Location = new System.Drawing.Point(710, 107);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new System.Drawing.Size(79, 44);
            this.richTextBox1.TabIndex = 49;
            this.richTextBox1.Text = "";
            this.richTextBox1.Visible = false;
            // 
            // label8
            // 
            this.label8.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(843, 279);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(59, 13);
            this.label8.TabIndex = 56;
            this.label8.Text = "Descuento";
            // 
            // tbx_descuento
            // 
            this.tbx_descuento.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.tbx_descuento.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbx_descuento.Location = new System.Drawing.Point(909, 271);
            this.tbx_descuento.Name = "tbx_descuento";
            this.tbx_descuento.Size = new System.Drawing.Size(108, 26);
            this.tbx_descuento.TabIndex = 12;
            this.tbx_descuento.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.tbx_descuento.TextChanged += new System.EventHandler(this.tbx_descuento_TextChanged);
            this.tbx_descuento.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBox1_KeyDown);
            this.tbx_descuento.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbx_descuento_KeyPress);
            // 
            // label10
            // 
            this.label10.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(856, 247);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(46, 13);
            this.label10.TabIndex = 58;
            this.label10.Text = "Subtotal";
            // 
            // tbx_subtotal2
            // 
            this.tbx_subtotal2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.tbx_subtotal2.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbx_subtotal2.Location = new System.Drawing.Point(909, 239);
            this.tbx_subtotal2.Name = "tbx_subtotal2";
            this.tbx_subtotal2.ReadOnly = true;
            this.tbx_subtotal2.Size = new System.Drawing.Size(108, 26);
            this.tbx_subtotal2.TabIndex = 11;
            this.tbx_subtotal2.Text = "0.00";
            this.tbx_subtotal2.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // button1
            // 
            this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.button1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button1.Image = ((System.Drawing.Image)(resources.GetObject("button1.Image")));
            this.button1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.button1.Location = new System.Drawing.Point(1114, 440);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(89, 30);
            this.button1.TabIndex = 15;
            this.button1.Text = "Registrar";
            this.button1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            this.button1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.button1_KeyDown);
            this.button1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.button1_KeyPress);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.button6);
            this.groupBox1.Controls.Add(this.tbx_xml);
            this.groupBox1.Location = new System.Drawing.Point(8, 50);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(268, 42);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Cargar XML (Beta)";
            // 
            // button6
            // 
            this.button6.Location = new System.Drawing.Point(233, 15);
            this.button6.Name = "button6";
            this.button6.Size = new System.Drawing.Size(29, 20);
            this.button6.TabIndex = 1;
            this.button6.Text = "...";
            this.button6.UseVisualStyleBackColor = true;
            this.button6.Click += new System.EventHandler(this.button6_Click);
            // 
            // tbx_xml
            // 
            this.tbx_xml.Location = new System.Drawing.Point(6, 16);
            this.tbx_xml.Name = "tbx_xml";
            this.tbx_xml.Size = new System.Drawing.Size(221, 20);
            this.tbx_xml.TabIndex = 0;
            // 
            // label12
            // 
            this.label12.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(857, 183);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(46, 13);
            this.label12.TabIndex = 48;
            this.label12.Text = "Subtotal";
            // 
            // tbx_subtotal
            // 
            this.tbx_subtotal.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.tbx_subtotal.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbx_subtotal.Location = new System.Drawing.Point(909, 175);
            this.tbx_subtotal.Name = "tbx_subtotal";
            this.tbx_subtotal.ReadOnly = true;
            this.tbx_subtotal.Size = new System.Drawing.Size(108, 26);
            this.tbx_subtotal.TabIndex = 9;
            this.tbx_subtotal.Text = "0.00";
            this.tbx_subtotal.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.tbx_subtotal.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbx_subtotal_KeyDown);
            this.tbx_subtotal.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbx_subtotal_KeyPress);
            // 
            // niceTab1
            // 
            this.niceTab1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.niceTab1.Controls.Add(this.tabPage1);
            this.niceTab1.DrawMode = System.Windows.Forms.TabDrawMode.OwnerDrawFixed;
            this.niceTab1.Location = new System.Drawing.Point(12, 146);
            this.niceTab1.Name = "niceTab1";
            this.niceTab1.SelectedIndex = 0;
            this.niceTab1.Size = new System.Drawing.Size(817, 324);
            this.niceTab1.TabIndex = 6;
            this.niceTab1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.niceTab1_KeyDown);
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.dataGridView1);
            this.tabPage1.Location = new System.Drawing.Point(4, 25);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(809, 295);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Carrito de Productos";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.BackgroundColor = System.Drawing.Color.White;
            this.dataGridView1.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.Raised;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dataGridView1.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.ID,
            this.Nombre,
            this.Precio,
            this.Cantidad,
            this.Subtotal,
            this.Descuento,
            this.Medida,
            this.ColIVA,
            this.ClaveProducto});
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dataGridView1.DefaultCellStyle = dataGridViewCellStyle2;
            this.dataGridView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView1.Location = new System.Drawing.Point(3, 3);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.Size = new System.Drawing.Size(803, 289);
            this.dataGridView1.TabIndex = 11;
            this.dataGridView1.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridView1_CellDoubleClick);
            this.dataGridView1.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridView1_CellEndEdit);
            this.dataGridView1.RowsRemoved += new System.Windows.Forms.DataGridViewRowsRemovedEventHandler(this.dataGridView1_RowsRemoved);
            this.dataGridView1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.dataGridView1_KeyDown);
            this.dataGridView1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.dataGridView1_KeyPress);
            // 
            // ID
            // 
            this.ID.HeaderText = "ID Producto";
            this.ID.Name = "ID";
            this.ID.Width = 80;
            // 
            // Nombre
            // 
            this.Nombre.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.Nombre.HeaderText = "Nombre";
            this.Nombre.Name = "Nombre";
            // 
            // Precio
            // 
            this.Precio.HeaderText = "Precio Unitario";
            this.Precio.Name = "Precio";
            // 
            // Cantidad
            // 
            this.Cantidad.HeaderText = "Cantidad";
            this.Cantidad.Name = "Cantidad";
            // 
            // Subtotal
            // 
            this.Subtotal.HeaderText = "Subtotal";
            this.Subtotal.Name = "Subtotal";
            // 
            // Descuento
            // 
            this.Descuento.HeaderText = "Descuento";
            this.Descuento.Name = "Descuento";
            // 
            // Medida
            // 
            this.Medida.HeaderText = "unidad";
            this.Medida.Name = "Medida";
            this.Medida.Visible = false;
            // 
            // ColIVA
            // 
            this.ColIVA.HeaderText = "IVA";
            this.ColIVA.Items.AddRange(new object[] {
            "16",
            "0",
            "Exento"});
            this.ColIVA.Name = "ColIVA";
            this.ColIVA.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.ColIVA.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            this.ColIVA.Width = 50;
            // 
            // ClaveProducto
            // 
            this.ClaveProducto.HeaderText = "ClaveProducto";
            this.ClaveProducto.Name = "ClaveProducto";
            this.ClaveProducto.Visible = false;
            // 
            // panel2
            // 
            this.panel2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel2.Controls.Add(this.cbx_MetodoPago);
            this.panel2.Controls.Add(this.label11);
            this.panel2.Controls.Add(this.tbx_tipoCambio);
            this.panel2.Controls.Add(this.label13);
            this.panel2.Controls.Add(this.cbx_moneda);
            this.panel2.Controls.Add(this.label17);
            this.panel2.Controls.Add(this.label16);
            this.panel2.Controls.Add(this.tbx_noCuenta);
            this.panel2.Controls.Add(this.tbx_condicionesPago);
            this.panel2.Controls.Add(this.label15);
            this.panel2.Controls.Add(this.panel1);
            this.panel2.Controls.Add(this.label18);
            this.panel2.Controls.Add(this.cbx_FormaPago);
            this.panel2.Location = new System.Drawing.Point(1024, 174);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(178, 260);
            this.panel2.TabIndex = 63;
            // 
            // cbx_MetodoPago
            // 
            this.cbx_MetodoPago.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cbx_MetodoPago.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cbx_MetodoPago.FormattingEnabled = true;
            this.cbx_MetodoPago.Location = new System.Drawing.Point(6, 137);
            this.cbx_MetodoPago.Name = "cbx_MetodoPago";
            this.cbx_MetodoPago.Size = new System.Drawing.Size(164, 21);
            this.cbx_MetodoPago.TabIndex = 2;
            // 
            // label11
            // 
            this.label11.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label11.AutoSize = true;
            this.label11.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label11.Location = new System.Drawing.Point(67, 216);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(81, 13);
            this.label11.TabIndex = 32;
            this.label11.Text = "Tipo de Cambio";
            // 
            // tbx_tipoCambio
            // 
            this.tbx_tipoCambio.Location = new System.Drawing.Point(70, 232);
            this.tbx_tipoCambio.MaxLength = 30;
            this.tbx_tipoCambio.Name = "tbx_tipoCambio";
            this.tbx_tipoCambio.Size = new System.Drawing.Size(80, 20);
            this.tbx_tipoCambio.TabIndex = 5;
            this.tbx_tipoCambio.Text = "1.00";
            this.tbx_tipoCambio.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // label13
            // 
            this.label13.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label13.AutoSize = true;
            this.label13.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label13.Location = new System.Drawing.Point(2, 216);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(46, 13);
            this.label13.TabIndex = 30;
            this.label13.Text = "Moneda";
            // 
            // cbx_moneda
            // 
            this.cbx_moneda.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cbx_moneda.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cbx_moneda.FormattingEnabled = true;
            this.cbx_moneda.Items.AddRange(new object[] {
            "MXN",
            "USD",
            "EUR"});
            this.cbx_moneda.Location = new System.Drawing.Point(5, 232);
            this.cbx_moneda.Name = "cbx_moneda";
            this.cbx_moneda.Size = new System.Drawing.Size(59, 21);
            this.cbx_moneda.TabIndex = 4;
            this.cbx_moneda.Text = "MXN";
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(3, 121);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(86, 13);
            this.label17.TabIndex = 28;
            this.label17.Text = "Metodo de Pago";
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(3, 76);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(104, 13);
            this.label16.TabIndex = 26;
            this.label16.Text = "No. Cuenta de Pago";
            // 
            // tbx_noCuenta
            // 
            this.tbx_noCuenta.Location = new System.Drawing.Point(5, 92);
            this.tbx_noCuenta.MaxLength = 30;
            this.tbx_noCuenta.Name = "tbx_noCuenta";
            this.tbx_noCuenta.Size = new System.Drawing.Size(98, 20);
            this.tbx_noCuenta.TabIndex = 1;
            this.tbx_noCuenta.Text = "No Identificado";
            // 
            // tbx_condicionesPago
            // 
            this.tbx_condicionesPago.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbx_condicionesPago.Location = new System.Drawing.Point(5, 184);
            this.tbx_condicionesPago.MaxLength = 50;
            this.tbx_condicionesPago.Name = "tbx_condicionesPago";
            this.tbx_condicionesPago.Size = new System.Drawing.Size(165, 20);
            this.tbx_condicionesPago.TabIndex = 3;
            this.tbx_condicionesPago.Text = "Contado";
            // 
            // label15
            // 
            this.label15.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label15.AutoSize = true;
            this.label15.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label15.Location = new System.Drawing.Point(3, 168);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(108, 13);
            this.label15.TabIndex = 23;
            this.label15.Text = "Condiciones de Pago";
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.SystemColors.GradientInactiveCaption;
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.label14);
            this.panel1.Location = new System.Drawing.Point(-1, -1);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(178, 26);
            this.panel1.TabIndex = 0;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label14.Location = new System.Drawing.Point(1, 3);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(169, 16);
            this.label14.TabIndex = 0;
            this.label14.Text = "Informacion de Facturacion";
            // 
            // label18
            // 
            this.label18.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label18.AutoSize = true;
            this.label18.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label18.Location = new System.Drawing.Point(1, 30);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(79, 13);
            this.label18.TabIndex = 20;
            this.label18.Text = "Forma de Pago";
            // 
            // cbx_FormaPago
            // 
            this.cbx_FormaPago.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cbx_FormaPago.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cbx_FormaPago.FormattingEnabled = true;
            this.cbx_FormaPago.Location = new System.Drawing.Point(4, 46);
            this.cbx_FormaPago.Name = "cbx_FormaPago";
            this.cbx_FormaPago.Size = new System.Drawing.Size(166, 21);
            this.cbx_FormaPago.TabIndex = 0;
            // 
            // label20
            // 
            this.label20.AutoSize = true;
            this.label20.Location = new System.Drawing.Point(364, 50);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(70, 13);
            this.label20.TabIndex = 65;
            this.label20.Text = "Uso del CFDI";
            // 
            // cbx_usoCfdi
            // 
            this.cbx_usoCfdi.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cbx_usoCfdi.FormattingEnabled = true;
            this.cbx_usoCfdi.Location = new System.Drawing.Point(364, 66);
            this.cbx_usoCfdi.Name = "cbx_usoCfdi";
            this.cbx_usoCfdi.Size = new System.Drawing.Size(461, 23);
            this.cbx_usoCfdi.TabIndex = 3;
            // 
            // nuevoPedido
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(1214, 481);
            this.Controls.Add(this.label20);
            this.Controls.Add(this.cbx_usoCfdi);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.tbx_subtotal2);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.tbx_descuento);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.niceTab1);
            this.Controls.Add(this.richTextBox1);
            this.Controls.Add(this.tbx_total);
            this.Controls.Add(this.label12);
            this.Controls.Add(this.tbx_iva);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.tbx_subtotal);
            this.Controls.Add(this.tbx_idproduct);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tbx_venta);
            this.Controls.Add(this.menuStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "nuevoPedido";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Registrar Pedido a Proveedor";
            this.Load += new System.EventHandler(this.vender_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.vender_KeyDown);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.niceTab1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
