using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using Tema;
namespace Animation
{
    // ══════════════════════════════ ELECCIÓN DE UN PASO ══════════════════════════════
    // Un control propio que dibuja las tarjetas en una rejilla y avisa, con su número (desde 1),
    // cuál se eligió con el clic.
    sealed class OptionGrid : Control
    {
        readonly ChoiceOption[] tarjetas;
        readonly string[] detalles; // detalle en vivo por tarjeta (el resumen del día)
        public event Action<int> Elegido;
        int resaltada = -1; // tarjeta bajo el cursor, para destacarla con la mano
        readonly System.Collections.Generic.HashSet<int> bloqueadas = new(); // índices deshabilitados
        int columnasFijas; // columnas
        bool centrar; // centradas en alto (ventanas mínimas)

        public OptionGrid(params ChoiceOption[] fichas)
        {
            tarjetas=fichas;
            detalles=new string[fichas.Length];
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer
                   | ControlStyles.AllPaintingInWmPaint, true);
            BackColor=Theme.Fondo; Cursor=Cursors.Hand;
        }
        // Actualiza el detalle de una tarjeta por su índice (0-based) y pinta.
        public void SetSubtitle(int indice, string detalle) { detalles[indice] = detalle; Invalidate(); }

        // Tarjetas que hoy no corresponden: se dibujan apagadas.
        // Índices deshabilitados.
        public System.Collections.Generic.HashSet<int> Bloqueadas { get { return bloqueadas; } }

        // Rejilla de tarjetas: con Columnas en 0 van todas en una fila; CentradasAlto centra la rejilla
        // en alto y cada fila en ancho.
        public int Cantidad { get { return tarjetas.Length; } }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int Columnas { get { return columnasFijas; } set { columnasFijas = value; } }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool CentradasAlto { get { return centrar; } set { centrar = value; } }

        RectangleF CellBounds(int indice)
        {
            // Las fichas se estiran hasta llenar la ventana.
            float separacion=16 * DeviceDpi/96f; // 16 px lógicos, escalados por DPI
            // A Columnas value of 0 or less puts every card in one row, and more columns than
            // cards is capped. Rows round up, so 5 cards in 3 columns gives 2 rows.
            int cols = Columnas > 0 ? Math.Min(Columnas,tarjetas.Length) : tarjetas.Length;
            int filas=(tarjetas.Length + cols-1)/cols;
            float ancho=(Width-(cols-1) * separacion)/cols;
            // El alto se limita a 1,05 veces el ancho para que las fichas no queden alargadas.
            float alto=Math.Min((Height-1-(filas-1) * separacion)/filas,ancho * 1.05f);
            // Centrado (vertical y horizontal) o arriba y a la izquierda
            float arriba=0;
            if(CentradasAlto)
                arriba=Math.Max(0,(Height-1-(filas * alto +(filas-1) * separacion))/2);
            float izquierda=0;
            if(CentradasAlto)
            {
                // Only in centred mode is each row centred on its own card count, so a short last
                // row sits in the middle. With 5 cards in 3 columns, the second row holds 2.
                int enFila=Math.Min(cols,tarjetas.Length-(indice/cols) * cols);
                izquierda=Math.Max(0,(Width-(enFila * ancho +(enFila-1) * separacion))/2);
            }
            return new(izquierda+(indice % cols)*(ancho+separacion),arriba+(indice/cols)*(alto+separacion),ancho,alto);
        }
        protected override void OnMouseMove(MouseEventArgs args)
        {
            base.OnMouseMove(args);
            // A value of -1 means no card is under the cursor; only a change of card triggers a
            // repaint.
            int sobre=Enumerable.Range(0,tarjetas.Length).FirstOrDefault(i=>CellBounds(i).Contains(args.Location),-1);
            if(sobre != resaltada)
            {
                resaltada=sobre;
                Invalidate();
            }
        }
        protected override void OnMouseLeave(EventArgs args) { base.OnMouseLeave(args); resaltada=-1; Invalidate(); }
        protected override void OnMouseClick(MouseEventArgs args)
        {
            base.OnMouseClick(args);
            for(int i=0;i < tarjetas.Length;i++)
                if(CellBounds(i).Contains(args.Location) && !Bloqueadas.Contains(i))
                    Elegido?.Invoke(i+1);
        }
        protected override void OnPaint(PaintEventArgs args)
        {
            if(Width < 40 || Height < 40) return;
            // With no cards, CellBounds divides by zero; the catch drops that and the control
            // stays blank.
            try { PaintCards(args.Graphics); } catch { /* descarte silencioso */ }
        }
        // Achica lo justo para que el texto —sin cortarse— quepa en el ancho de la tarjeta.
        static float FitFontSize(Graphics g,System.Collections.Generic.IEnumerable<string> textos,float inicial,float minimo,float anchoMax,
                       bool titulo)
        {
            var list=textos.Where(texto=>!string.IsNullOrEmpty(texto)).ToList();
            float tam=inicial;
            // The size steps down by 0.5 until every text fits or the minimum is reached, and the
            // result never falls below the minimum. Null or empty texts are ignored, and with none
            // left the start size is kept.
            while(tam > minimo)
            {
                using Font fuente=titulo ? Theme.Font(tam) : Theme.Font(tam, FontStyle.Regular);
                if(list.All(texto=>TextRenderer.MeasureText(g,texto,fuente,Size.Empty,
                                                          TextFormatFlags.NoPadding).Width
                               <= anchoMax))
                    break;
                tam-=0.5f;
            }
            return Math.Max(minimo,tam);
        }
        string SubtitleAt(int indice)
        {
            // A subtitle set through SetSubtitle wins over the card's own Debajo, and setting it
            // back to null restores Debajo.
            return detalles[indice] ?? tarjetas[indice].Debajo;
        }
        void PaintCards(Graphics g)
        {
            g.SmoothingMode=SmoothingMode.AntiAlias;
            float escala=DeviceDpi/96f;
            using Font fuenteTitulo=Theme.Font(CellBounds(0).Width < 280*escala ? 14.5f : 17);
            using Font fuenteDetalle=Theme.Font(CellBounds(0).Width < 280*escala ? 10.5f : 11.5f, FontStyle.Regular);
            using Font fuenteNumero=Theme.Font(10);
            // All cells share one size, so cell 0 stands for every card when fitting the texts.
            float anchoTitulo=CellBounds(0).Width-20 * escala;
            float anchoDetalle=CellBounds(0).Width-12 * escala;
            // One size serves all titles: the largest at which every title fits, so the cards
            // match.
            float tamTitulo=FitFontSize(g,tarjetas.Select(ficha=>ficha.Titulo),fuenteTitulo.Size,9,anchoTitulo,true);
            float tamDetalle=FitFontSize(g,Enumerable.Range(0,tarjetas.Length).Select(SubtitleAt),fuenteDetalle.Size,8,anchoDetalle,false);
            using Font tituloAjustado=Theme.Font(tamTitulo);
            using Font detalleAjustado=Theme.Font(tamDetalle, FontStyle.Regular);
            for(int i=0;i < tarjetas.Length;i++)
            {
                RectangleF celda=CellBounds(i);
                ChoiceOption ficha=tarjetas[i];
                Color color=ficha.Color;
                string detalle=detalles[i] ?? ficha.Debajo;
                using(GraphicsPath contorno=GraphicsPaths.RoundedRect(celda,Math.Max(1,Math.Min(28 * escala,Math.Min(celda.Width,celda.Height)/2))))
                {
                    using(SolidBrush relleno=new(Theme.Mix(Theme.Superficie,color,i == resaltada ? .3f : .2f)))
                        g.FillPath(relleno,contorno);
                    using(Pen borde=new(Theme.Mix(Theme.Superficie,color,.75f),2 * escala))
                        g.DrawPath(borde,contorno);
                }
                RectangleF insignia=new(celda.X+14 * escala,celda.Y+14 * escala,26 * escala,26 * escala);
                using(SolidBrush sombra=new(Color.FromArgb(70,0,0,0)))
                    g.FillEllipse(sombra,insignia);
                TextRenderer.DrawText(g,(i+1).ToString(),fuenteNumero,Rectangle.Round(insignia),Color.White,
                                      TextFormatFlags.HorizontalCenter
                                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // This band below the symbol is kept for the title and subtitle, and the symbol is
                // centred in the height above it. At 96 DPI a 200 by 210 cell gives min(100, 136,
                // 120) = 100, with the centre 74 px below the cell top.
                float reservado=62 * escala;
                // El símbolo ocupa a lo sumo la mitad del ancho de la ficha y 136 px lógicos
                float simbolo=Math.Min(Math.Min(celda.Width*.5f,136 * escala),celda.Height-reservado-28 * escala);
                simbolo=Math.Max(0,simbolo);
                float cx=celda.X+celda.Width / 2;
                float cy=celda.Y+(celda.Height-reservado-simbolo)/2+simbolo / 2;
                using(SolidBrush fondoSimbolo=new(Theme.Mix(Theme.Superficie,color,.4f)))
                    g.FillEllipse(fondoSimbolo,cx-simbolo/2,cy-simbolo/2,simbolo,simbolo);
                // Below 12 logical px the drawing and the sign are left out, but the circle is
                // still filled. The drawing receives 66% of the symbol size.
                if(simbolo >= 12 * escala) ficha.Dibujo(g,cx,cy,simbolo * .66f);
                // El signo de operador va arriba a la derecha del símbolo, con su propio tamaño y en el
                // color de la tarjeta.
                if(ficha.Signo != ' ' && simbolo >= 12 * escala)
                {
                    float lado=simbolo * .34f; // 34% del símbolo
                    TextHelper.DrawSign(g,new(cx+simbolo * .22f,cy-simbolo/2,lado,lado),color,ficha.Signo);
                }
                int zone=(int)(cy+simbolo / 2+10 * escala);
                TextRenderer.DrawText(g,ficha.Titulo,tituloAjustado,new Rectangle((int)celda.X,zone,(int)celda.Width,(int)(30 * escala)),Theme.Texto,
                                      TextFormatFlags.Top | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter
                                    | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g,detalle,detalleAjustado,new Rectangle((int)(celda.X+6 * escala),zone+(int)(32 * escala),(int)(celda.Width-12 * escala),
                                                  (int)(24 * escala)),Theme.TextoSuave,
                                      TextFormatFlags.Top | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter
                                    | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                // Tarjeta bloqueada: se cubre con un velo y un candado.
                if(Bloqueadas.Contains(i))
                    App.Clients.Ui.LockOverlay.Draw(g,celda,Math.Max(1,Math.Min(28 * escala,Math.Min(celda.Width,celda.Height) / 2)),BackColor,escala);
            }
        }
    }
}
