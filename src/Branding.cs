/*
 * Keeps per-seat branding (display name, greeting, optional logo) for up to four counsellor seats,
 * with a Windows Forms editor for it. Every path that reads or writes a configuration goes through
 * Parse, which is the single validation gate: loading from an executable trailer, an adjacent
 * branding.json or a built-in resource, saving to a JSON file, and embedding into a copy of an
 * executable. Embedded data sits at the end of the executable as JSON bytes, then a 4-byte length,
 * then a 9-byte marker. The editor works on a validated copy and re-validates the whole set
 * whenever a seat's edits are stored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DormeZo {
    public sealed class Branding {
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("DBRBRAND1");

        /// <summary>
        /// Throws InvalidDataException on any rule break, so a returned object always has version 1
        /// and 1 to 4 seats. Seat numbers must be 1 to 4 with no duplicates (HashSet.Add returns
        /// false on a repeat). Names must be non-blank and at most 60 characters, and greetings
        /// non-null and at most 600. A logo must decode from base64 to at most 500000 bytes and
        /// load as an image no larger than 1024 pixels per side. Bad base64 or unreadable image
        /// data surfaces as the framework's own exception.
        /// </summary>
        public static Branding Parse(string json) {
            var b=Data.Json.Deserialize<Branding>(json);
            if(b==null || b.Version!=1 || b.Seats==null || b.Seats.Count<1 || b.Seats.Count>4) throw new InvalidDataException("상담원은 1~4자리로 설정해 주세요.");
            var seen=new HashSet<int>();
            foreach(var s in b.Seats) {
                if(s==null || s.Number<1 || s.Number>4 || !seen.Add(s.Number) || string.IsNullOrWhiteSpace(s.Name) || s.Name.Length>60 || s.Greeting==null || s.Greeting.Length>600)
                    throw new InvalidDataException("상담원 번호·이름·문구를 확인해 주세요.");
                if(!string.IsNullOrEmpty(s.Logo)) {
                    var raw=Convert.FromBase64String(s.Logo);
                    if(raw.Length>500000) throw new InvalidDataException("로고 파일이 너무 큽니다.");
                    using(var ms=new MemoryStream(raw))using(var img=Image.FromStream(ms)) { if(img.Width>1024 || img.Height>1024) throw new InvalidDataException("로고 크기가 너무 큽니다."); }
                }
            }
            return b;
        }
        /// <summary>
        /// Returns the total trailer size (payload + 13), or 0 when the file is too short or does
        /// not end with the marker. For example, a 2000-byte JSON payload gives 2013. The stream
        /// position is left moved, so callers reposition before reading.
        /// </summary>
        static long TrailerLength(Stream stream) {
            if(stream.Length<13)return 0;
            stream.Position=stream.Length-13; var tail=new byte[13]; if(stream.Read(tail,0,13)!=13)return 0;
            // The first 4 of the last 13 bytes hold the payload length written by BitConverter in
            // Embed; the remaining 9 must equal Magic.
            if(!tail.Skip(4).SequenceEqual(Magic))return 0; int length=BitConverter.ToInt32(tail,0);
            // A marker with an impossible length is treated as corruption and throws rather than
            // being ignored.
            if(length<1 || length>5000000 || length>stream.Length-13) throw new InvalidDataException("잘못된 로고/안내 구성입니다.");
            return length+13;
        }
        public static Branding Load() {
            return LoadOverrides() ?? Parse(Encoding.UTF8.GetString(Data.Resource("branding.json")));
        }
        /// <summary>
        /// Returns null when neither source exists, so Load can fall back to the built-in resource.
        /// </summary>
        public static Branding LoadOverrides() {
            string embedded=null;
            using(var stream=File.OpenRead(Application.ExecutablePath)) {
                long length=TrailerLength(stream);
                if(length>0) {
                    // The payload starts length bytes before the end and excludes the 13-byte
                    // length-and-marker tail.
                    stream.Position=stream.Length-length; var raw=new byte[length-13]; stream.Read(raw,0,raw.Length);
                    embedded=Encoding.UTF8.GetString(raw);
                }
            }
            string file=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"branding.json");
            // A branding.json beside the executable replaces any embedded trailer, so the file
            // wins when both are present.
            if(File.Exists(file)) { var info=new FileInfo(file); if(info.Length>5000000) throw new InvalidDataException("구성 파일이 너무 큽니다."); embedded=File.ReadAllText(file); }
            return embedded==null?null:Parse(embedded);
        }
        /// <summary>
        /// Round-trips through Parse first, so an invalid configuration throws before anything is
        /// written. The output is UTF-8 without a byte-order mark.
        /// </summary>
        public void Save(string path) { Parse(Data.Json.Serialize(this)); File.WriteAllText(path,Data.Json.Serialize(this),new UTF8Encoding(false)); }
        /// <summary>
        /// Refuses to write onto the template itself, since the template is read while the target
        /// is written.
        /// </summary>
        public void Embed(string template,string target) {
            if(Path.GetFullPath(template).Equals(Path.GetFullPath(target),StringComparison.OrdinalIgnoreCase)) throw new IOException("원본과 다른 저장 위치를 선택해 주세요.");
            var bytes=Encoding.UTF8.GetBytes(Data.Json.Serialize(this)); Parse(Encoding.UTF8.GetString(bytes));
            using(var input=File.OpenRead(template)) {
                // Copies only the bytes before any existing trailer, so embedding into an already
                // branded executable replaces its branding instead of stacking a second trailer.
                long remaining=input.Length-TrailerLength(input); input.Position=0;
                // CreateNew makes this fail if the target file already exists.
                using(var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
                    var buffer=new byte[65536]; int read;
                    // A zero-byte read before the expected count means the template shrank during
                    // the copy, so it throws instead of producing a truncated executable.
                    while(remaining>0) { read=input.Read(buffer,0,(int)Math.Min(buffer.Length,remaining)); if(read==0)throw new EndOfStreamException(); output.Write(buffer,0,read); remaining-=read; }
                    output.Write(bytes,0,bytes.Length); var len=BitConverter.GetBytes(bytes.Length); output.Write(len,0,4); output.Write(Magic,0,Magic.Length);
                }
            }
        }
        /// <summary>
        /// Seats 1 to 4 each get one of the four colors; (n-1)%4 makes 5 wrap back to the first.
        /// </summary>
        public static Color SeatColor(int n) {
            return new[]{Color.FromArgb(37,99,235),Color.FromArgb(13,148,136),Color.FromArgb(124,58,237),Color.FromArgb(234,88,12)}[(n-1)%4];
        }
        /// <summary>
        /// With a logo, the decoded image is copied into a new Bitmap so it stays valid after its
        /// stream is disposed. Without one, it draws a 96×96 fallback: the theme symbol plus an
        /// accent circle in the bottom-right 32×32 corner showing the seat number.
        /// </summary>
        public static Bitmap Picture(Seat s) {
            if(!string.IsNullOrEmpty(s.Logo)) { using(var ms=new MemoryStream(Convert.FromBase64String(s.Logo)))using(var img=Image.FromStream(ms))return new Bitmap(img); }
            var b=new Bitmap(96,96); using(var g=Graphics.FromImage(b)) {
                g.SmoothingMode=SmoothingMode.AntiAlias; g.Clear(Color.White);
                VisualTheme.FitImage(g,VisualTheme.Symbol,new RectangleF(0,0,87,87));
                using(var dot=new SolidBrush(VisualTheme.Accent))g.FillEllipse(dot,64,64,32,32);
                using(var f=new Font("Segoe UI",14,FontStyle.Bold))TextRenderer.DrawText(g,s.Number.ToString(),f,new Rectangle(64,64,32,32),Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
            } return b;
        }
        /// <summary>
        /// Rejects source files over 10,000,000 bytes. Otherwise it scales the image to fit a
        /// 256×256 transparent square, keeping the aspect ratio and centring it, and returns it as
        /// base64 PNG. For example, 1024×512 gives scale 0.25, so it is drawn at 256×128 with top
        /// offset 64.
        /// </summary>
        public static string ImportLogo(string path) {
            if(new FileInfo(path).Length>10000000) throw new IOException("로고는 10 MB 이하 이미지를 선택해 주세요.");
            using(var src=Image.FromFile(path))using(var b=new Bitmap(256,256))using(var g=Graphics.FromImage(b))using(var ms=new MemoryStream()) {
                g.Clear(Color.Transparent); g.InterpolationMode=InterpolationMode.HighQualityBicubic;
                float scale=Math.Min(256f/src.Width,256f/src.Height); int w=(int)(src.Width*scale),h=(int)(src.Height*scale);
                g.DrawImage(src,(256-w)/2,(256-h)/2,w,h); b.Save(ms,System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
        public int Version=1;
        public List<Seat> Seats=new List<Seat>();
    }
    // 관리자 접수 연결값(서버 주소·공개키·SHA-256·사용자)은 이 편집기로 변경하지 않습니다.
    public sealed class BrandingEditor:Form {
        /// <summary>
        /// brand is a private copy of the configuration passed in; selected refers to a Seat inside
        /// brand.Seats, so edits to it change brand directly.
        /// </summary>
        Branding brand; Seat selected;
        readonly ListBox list=new ListBox(); readonly TextBox name=new TextBox(),greeting=new TextBox();
        readonly PictureBox picture=new PictureBox(); readonly Label info=new Label();
        public BrandingEditor(Branding original) {
            // The serialize-and-parse round trip both copies the original and rejects an invalid
            // starting configuration.
            brand=Branding.Parse(Data.Json.Serialize(original));
            Text="DORMEZO · 상담원 배치 설정";Icon=VisualTheme.AppIcon;BackColor=VisualTheme.Page;ForeColor=VisualTheme.Ink;ClientSize=new Size(850,620);MinimumSize=Size;Font=new Font("맑은 고딕",10);StartPosition=FormStartPosition.CenterParent;
            var title=new Label{Text="상담원 배치 / 로고 / 안내 문구",Font=new Font(Font.FontFamily,20,FontStyle.Bold),Bounds=new Rectangle(28,20,790,48)};Controls.Add(title);
            info.Text="현재 "+brand.Seats.Count+"자리 · 접수 서버의 상담원 1~4번에 대응합니다.";info.SetBounds(30,75,790,28);Controls.Add(info);
            // DisplayMember reads the Name property of SeatItem, showing number and name together.
            list.SetBounds(30,115,220,315);list.DisplayMember="Name";Controls.Add(list);list.SelectedIndexChanged+=delegate{SelectSeat();};
            Controls.Add(new Label{Text="표시 이름",Bounds=new Rectangle(280,115,500,26)});name.SetBounds(280,145,530,32);Controls.Add(name);
            Controls.Add(new Label{Text="고객에게 표시할 안내 문구",Bounds=new Rectangle(280,195,530,26)});greeting.Multiline=true;greeting.MaxLength=600;greeting.SetBounds(280,225,530,110);Controls.Add(greeting);
            picture.SizeMode=PictureBoxSizeMode.Zoom;picture.SetBounds(280,355,96,96);Controls.Add(picture);
            var logo=Ui.Button("로고 선택",new Rectangle(400,365,170,42),false);logo.Click+=delegate{using(var d=new OpenFileDialog{Filter="이미지|*.png;*.jpg;*.jpeg;*.bmp"})if(d.ShowDialog()==DialogResult.OK)Ui.Try(delegate{selected.Logo=Branding.ImportLogo(d.FileName);ShowLogo();});};Controls.Add(logo);
            var def=Ui.Button("DORMEZO 기본 로고",new Rectangle(590,365,220,42),false);def.Click+=delegate{selected.Logo=null;ShowLogo();};Controls.Add(def);
            var apply=Ui.Button("이 자리 반영",new Rectangle(400,416,170,42),true);apply.Click+=delegate{Ui.Try(delegate{StoreSeat();RefreshList();});};Controls.Add(apply);
            // Pending edits are stored and validated first. The new seat takes the lowest free
            // number, so with seats 1 and 3 present it adds seat 2.
            var add=Ui.Button("자리 추가",new Rectangle(30,448,220,40),false);add.Click+=delegate{Ui.Try(delegate{StoreSeat();if(brand.Seats.Count>=4)throw new Exception("최대 4자리입니다.");int t=Enumerable.Range(1,4).First(x=>!brand.Seats.Any(y=>y.Number==x));brand.Seats.Add(new Seat{Number=t,Name="상담원 "+t,Greeting="이름이나 상호명을 입력하고 상담을 접수해 주세요."});RefreshList();info.Text="현재 "+brand.Seats.Count+"자리 · 실제 동시 지원 수는 회선/장비 시험 후 결정";});};Controls.Add(add);
            var save=Ui.Button("설정 파일 저장",new Rectangle(280,490,250,45),false);save.Click+=delegate{Ui.Try(delegate{StoreSeat();using(var d=new SaveFileDialog{FileName="branding.json",Filter="표시 설정|*.json"})if(d.ShowDialog()==DialogResult.OK){brand.Save(d.FileName);MessageBox.Show("설정을 저장했습니다. 실행파일과 같은 폴더에 두면 적용됩니다.","DORMEZO");}});};Controls.Add(save);
            // Only a file whose name starts with DORMEZO is accepted as a template, and Embed then
            // writes a separate new executable.
            var embed=Ui.Button("실행파일에 로고·문구 넣기",new Rectangle(550,490,260,45),true);embed.Click+=delegate{Ui.Try(delegate{StoreSeat();using(var d=new OpenFileDialog{Filter="DORMEZO 실행파일|*.exe",Title="변경할 DORMEZO 실행파일 선택"})if(d.ShowDialog()==DialogResult.OK){if(!Path.GetFileName(d.FileName).StartsWith("DORMEZO",StringComparison.OrdinalIgnoreCase))throw new Exception("DORMEZO 실행파일을 선택해 주세요.");using(var s=new SaveFileDialog{FileName=Path.GetFileName(d.FileName),Filter="실행파일|*.exe",Title="새 실행파일 저장 (기존 파일 덮어쓰기 불가)"})if(s.ShowDialog()==DialogResult.OK){brand.Embed(d.FileName,s.FileName);MessageBox.Show("새 실행파일을 만들었습니다. 별도 로고 파일 없이 사용할 수 있습니다.\n배포 전 새 파일의 서명과 SHA-256 값을 다시 확인하세요.","DORMEZO");}}});};Controls.Add(embed);
            Controls.Add(new Label{Text="이 화면은 표시 이름·로고·문구를 설정합니다. 접수 계정은 서버에서 관리합니다.\n서버 주소·공개키·보안 기본값은 이 설정 파일로 변경할 수 없습니다.",Bounds=new Rectangle(30,553,790,50),ForeColor=Color.DimGray});
            RefreshList();
        }
        /// <summary>
        /// Reselects the seat with the previous number, or seat 1 when none was selected. When that
        /// number is gone, FindIndex returns -1 and Math.Max selects the first row.
        /// </summary>
        void RefreshList() { int keep=selected==null?1:selected.Number; list.Items.Clear(); foreach(var s in brand.Seats)list.Items.Add(new SeatItem(s)); list.SelectedIndex=Math.Max(0,brand.Seats.FindIndex(s=>s.Number==keep)); }
        void SelectSeat() { var item=list.SelectedItem as SeatItem;if(item==null)return;selected=item.Seat;name.Text=selected.Name;greeting.Text=selected.Greeting;ShowLogo(); }
        /// <summary>
        /// The trimmed values are written into the seat before validation, so a failing Parse
        /// throws with the invalid values already stored in brand.
        /// </summary>
        void StoreSeat() { if(selected==null)return;selected.Name=name.Text.Trim();selected.Greeting=greeting.Text.Trim();Branding.Parse(Data.Json.Serialize(brand)); }
        /// <summary>
        /// Disposes the previous preview image before replacing it, since Picture creates a new
        /// Bitmap on each call.
        /// </summary>
        void ShowLogo() { if(picture.Image!=null)picture.Image.Dispose();picture.Image=Branding.Picture(selected); }
        sealed class SeatItem { public Seat Seat;public SeatItem(Seat s) { Seat=s; } public string Name { get { return Seat.Number+"번  "+Seat.Name; } } }
    }
}
