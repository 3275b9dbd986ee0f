/*
 * Runs a support queue window in which a customer files a request with a chosen agent seat, or an
 * agent signs in, watches waiting requests and claims one; the customer flag picks which. All
 * server traffic goes through QueueApi. A three-second timer drives Poll, which sends heartbeats,
 * starts a QueueEngine or an elevated temporary service once a ticket is claimed or ready, and
 * refreshes the agent list. The busy flag keeps Intake, SignIn, Accept, PreparePrevious and Poll
 * from overlapping, and End waits on it. End stops the local service and the server request and
 * waits for cleanup; FinishLocal then clears all per-consultation state.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace DormeZo {
	public sealed class QueueForm : Form {
		/// <summary>
		/// customer is fixed at construction and selects the layout, the API paths (customer or
		/// agent) and the branches taken in Poll, End and FinishLocal.
		/// </summary>
		private readonly bool customer; private readonly QueueApi api; private readonly Branding brand;
		private Seat selected; private FlowLayoutPanel seats; private PictureBox logo; private Label title, greeting, status;
		private TextBox name, password; private CheckBox consent, privacy, reboot;
		private ListBox queue; private Button start, end, files, reconnect, restart;
		private QueueAlerts alerts; private Timer timer;
		/// <summary>
		/// ticket is the current request, and null means no consultation. FinishLocal clears
		/// customerToken, claimToken and secret together with it.
		/// </summary>
		private Ticket ticket; private Login login; private string customerToken, claimToken, secret;
		/// <summary>
		/// busy blocks overlapping async handlers, because timer ticks and clicks interleave on the
		/// UI thread at each await. ending is set for the duration of End. serviceMode means the
		/// consultation runs through a temporary service rather than an in-process engine.
		/// lastSuccess is the QueueApi.Now value of the last good server call.
		/// </summary>
		private QueueEngine engine; private bool busy, closing, serviceMode, ending, supportStarted; private long lastSuccess;
		private readonly EndProgress progress;

		/// <summary>
		/// Uses the current ticket id, so this is only valid while ticket is non-null; the same
		/// holds for AgentPath.
		/// </summary>
		private string CustomerPath(string action) { return "/v1/customer/requests/" + ticket.id + "/" + action; }
		private string AgentPath(string action) { return "/v1/agent/requests/" + ticket.id + "/" + action; }
		public QueueForm(Branding b) {
			customer=true; api=new QueueApi(); seats=new FlowLayoutPanel(); logo=new PictureBox(); title=new Label();
			greeting=new Label(); status=new Label(); name=new TextBox(); password=new TextBox(); consent=new CheckBox();
			privacy=new CheckBox(); reboot=new CheckBox(); queue=new ListBox(); timer=new Timer();
			progress=new EndProgress();
			brand=b; Text="DORMEZO · "+(customer?"고객 지원 접수":"상담원 대기 목록"); Icon=VisualTheme.AppIcon; ClientSize=new Size(1000,740); MinimumSize=Size;
			Font=new Font("맑은 고딕",10F); ForeColor=VisualTheme.Ink; BackColor=VisualTheme.Page;
			StartPosition=FormStartPosition.CenterScreen; AutoScaleMode=AutoScaleMode.Dpi;
			var header=new Panel { Bounds=new Rectangle(0,0,1000,92), BackColor=Color.White };
			header.Controls.Add(new PictureBox { Image=VisualTheme.Symbol, Bounds=new Rectangle(26,10,68,68), SizeMode=PictureBoxSizeMode.Zoom });
			header.Controls.Add(new Label { Text="DORMEZO", Bounds=new Rectangle(106,9,440,44), Font=new Font("Segoe UI",25F,FontStyle.Bold), ForeColor=VisualTheme.Ink });
			header.Controls.Add(new Label { Text=customer?"이름 입력 → 상담원 선택 → 동의하고 접수":"담당 번호로 로그인하면 새 접수 알림을 받을 수 있습니다", Bounds=new Rectangle(109,57,665,26), ForeColor=VisualTheme.Muted });
			header.Controls.Add(new PictureBox { Image=VisualTheme.Wordmark, Bounds=new Rectangle(772,15,202,62), SizeMode=PictureBoxSizeMode.Zoom });
			Controls.Add(header);
			seats.SetBounds(25,115,255,420); seats.FlowDirection=FlowDirection.TopDown; seats.WrapContents=false; Controls.Add(seats);
			// Only seats numbered 4 or lower get a button. The Seat is stored in Tag so the shared
			// click handler can recover it from the sender.
			foreach(var s in b.Seats.Where(s=>s.Number<=4)) {
				var button=Ui.Button(s.Number+"번  "+s.Name,new Rectangle(0,0,245,76),false); button.Margin=new Padding(0,0,0,12); button.Tag=s; button.Click+=(sender,__)=>Choose((Seat)((Button)sender).Tag); seats.Controls.Add(button);
			}
			var note=new Label { Text=customer?"안내받은 번호를 선택해 주세요.\n상담원이 수락하기 전에는\n고객 PC를 제어할 수 없습니다.":"담당 번호의 접수를 받습니다.\n최소화해도 알림이 옵니다.", Bounds=new Rectangle(28,540,250,customer?92:52), Font=new Font("맑은 고딕",9F), ForeColor=VisualTheme.Muted };
			Controls.Add(note);
			if(customer){ var refresh=Ui.Button("연결 상태 다시 확인",new Rectangle(25,645,250,40),false); refresh.Click+=async (_,__)=>await PreparePrevious(); Controls.Add(refresh); }
			if(!customer){
				alerts=new QueueAlerts(this);
				var sound=new CheckBox { Text="새 접수 알림 소리", Checked=true, Bounds=new Rectangle(29,603,245,30) };
				sound.CheckedChanged+=(_,__)=>alerts.Sound=sound.Checked; Controls.Add(sound);
				var edit=Ui.Button("로고·안내 문구 설정",new Rectangle(25,645,250,40),false); edit.Click+=(_,__)=>{ using(var form=new BrandingEditor(brand)) form.ShowDialog(this); }; Controls.Add(edit);
				FormClosed+=(_,__)=>alerts.Dispose();
			}
			var card=new CardPanel { Bounds=new Rectangle(300,110,675,590), BackColor=Color.White }; Controls.Add(card);
			logo.SetBounds(24,22,76,76); logo.SizeMode=PictureBoxSizeMode.Zoom; card.Controls.Add(logo);
			title.SetBounds(120,24,525,40); title.Font=new Font(Font.FontFamily,17F,FontStyle.Bold); card.Controls.Add(title);
			greeting.SetBounds(120,67,525,65); card.Controls.Add(greeting);
			if(customer){
				card.Controls.Add(new Label { Text="고객 이름 또는 상호명", Bounds=new Rectangle(25,145,600,26)});
				name.SetBounds(25,176,625,34); name.MaxLength=80; card.Controls.Add(name);
				consent.Text="화면 공유·키보드/마우스 제어·파일 전송에 동의합니다."; consent.SetBounds(25,230,625,32); card.Controls.Add(consent);
				privacy.Text="지원 중 고객 화면 가리기·입력 잠금 허용 (Ctrl+P로 해제)"; privacy.SetBounds(25,269,625,32); card.Controls.Add(privacy);
				reboot.Text="재부팅 후 같은 상담으로 대기 (종료 시 해제 / 최대 4시간)"; reboot.SetBounds(25,308,625,32); card.Controls.Add(reboot);
				card.Controls.Add(new Label { Text="설치판은 처음 설치할 때 관리자 승인을 받습니다. 무설치판의 화면 차단·\n재부팅 대기는 별도 승인이 필요합니다. 동의는 이번 상담에만 적용됩니다.", Bounds=new Rectangle(25,352,625,50), ForeColor=Color.DimGray});
			} else {
				card.Controls.Add(new Label { Text="선택한 상담원 전용 로그인 암호", Bounds=new Rectangle(25,143,620,26)});
				password.SetBounds(25,175,625,32); password.UseSystemPasswordChar=true; password.MaxLength=256; card.Controls.Add(password);
				queue.SetBounds(25,228,625,180); queue.Font=new Font(Font.FontFamily,11F); queue.DisplayMember="Display"; card.Controls.Add(queue);
				queue.DoubleClick+=async(_,__)=>await Accept();
			}
			// One button does three jobs, routed by state: intake for customers, sign-in for an
			// agent with no login, and claiming the selected row after login.
			start=Ui.Button(customer?"동의하고 상담 접수":"상담원 로그인",new Rectangle(25,422,300,48),true); start.Click+=async (_,__)=>{ if(customer) await Intake(); else if(login==null) await SignIn(); else await Accept(); }; card.Controls.Add(start);
			end=Ui.Button("지원 종료 / 접수 취소",new Rectangle(342,422,308,48),false); end.Enabled=false;
			end.Click+=async (_,__)=>await End(); card.Controls.Add(end);
			files=Ui.Button("파일 전송",new Rectangle(25,480,198,38),false); files.Enabled=false; files.Visible=!customer; files.Click+=(_,__)=>Ui.Try(()=>engine.Files()); card.Controls.Add(files);
			reconnect=Ui.Button("화면 다시 연결",new Rectangle(235,480,198,38),false); reconnect.Enabled=false; reconnect.Visible=!customer; reconnect.Click+=(_,__)=>Ui.Try(()=>engine.Reconnect()); card.Controls.Add(reconnect);
			// The restart request carries both the agent token and claimToken. The button is
			// enabled only for tickets that asked for reboot mode.
			restart=Ui.Button("재부팅 후 대기",new Rectangle(445,480,205,38),false); restart.Enabled=false; restart.Visible=!customer; restart.Click+=async (_,__)=>{ if(MessageBox.Show("고객 PC가 15초 후 재부팅됩니다. 고객의 작업 저장을 확인했나요?","DORMEZO",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return; try{ await api.Async<Ticket>(AgentPath("restart"),login.token,new { },claimToken); status.Text="고객 PC에 재부팅 요청을 보냈습니다. 재접속 대기 후 화면 다시 연결을 누르세요."; }catch(Exception e){status.Text=e.Message;} }; card.Controls.Add(restart);
			status.SetBounds(25,530,625,55); status.ForeColor=Color.FromArgb(71,85,105); status.Text=string.IsNullOrEmpty(ClientUpdates.StartupNotice)?"준비됨 · 상담이 시작되기 전입니다.":ClientUpdates.StartupNotice; card.Controls.Add(status);
			Controls.Add(new Label { Text="DORMEZO 0.3.11 시험판 · 샘플소프트 | 접수 정보 암호화 · 상담 종료 시 접속 권한 해제", Bounds=new Rectangle(25,710,950,25), Font=new Font("맑은 고딕",9F), ForeColor=Color.DimGray});
			// Branding must contain at least one seat numbered 4 or lower, or First throws. Choose
			// is called so the card shows that seat from the start.
			selected=b.Seats.First(s=>s.Number<=4); Choose(selected);
			timer.Interval=3000; timer.Tick+=async (_,__)=>await Poll(); timer.Start();
			if(customer) Shown+=async(_,__)=>await PreparePrevious();
			// The first close attempt is cancelled so End and the agent logout can run; closing is
			// then set, and the final Close passes straight through. A Windows shutdown during a
			// service-mode reboot consultation is let through untouched, so the consultation
			// survives the restart.
			FormClosing+=async(_,e)=>{
				if(closing||(e.CloseReason==CloseReason.WindowsShutDown&&serviceMode&&ticket!=null&&ticket.reboot)) return;
				e.Cancel=true;
				// While another handler is busy, the close is simply refused and the window stays
				// open.
				if(busy) return;
				closing=true;
				await End();
				if(login!=null) { try{ await api.Async<object>("/v1/agent/logout",login.token,new { }); }catch{} }
				// End resets closing to false when cleanup needs a repair, which keeps the window
				// open for a retry.
				if(closing && !IsDisposed) Close();
			};
		}
		/// <summary>
		/// Ignored while a ticket or login exists, so the seat cannot change mid-consultation. One
		/// fixed sentence in the seat greeting is replaced with intake wording.
		/// </summary>
		private void Choose(Seat seat) {
			if(ticket!=null || login!=null) return; selected=seat; title.Text=seat.Name; greeting.Text=seat.Greeting.Replace("원격지원 시작 후 표시되는 고객 ID를 전화 또는 메신저로 알려주세요.","이름을 입력하고 접수하면 담당 상담원에게 전달됩니다.");
			// The previous logo image is disposed before it is replaced, so each selection does
			// not leak a bitmap.
			if(logo.Image!=null) logo.Image.Dispose(); logo.Image=Branding.Picture(seat);
			foreach(Button b in seats.Controls) { bool s=((Seat)b.Tag).Number==seat.Number; b.BackColor=s?VisualTheme.Accent:Color.White; b.ForeColor=s?Color.White:VisualTheme.Ink; }
		}
		/// <summary>
		/// Wraps a ticket for the ListBox, which shows Display because DisplayMember is set to it.
		/// </summary>
		private sealed class QueueRow { public Ticket Ticket; public string Display { get { return Ticket.name+" 님이 상담원 "+Ticket.seat+"번을 기다리고 있습니다."; } } }
		/// <summary>
		/// Returns true only when a new intake may proceed. Resolution order: a running coordinator
		/// reporting an unexpired ready, rebooting or starting state means Resume; otherwise the
		/// installed helper's PREPARE code is used; otherwise an elevated copy of this program is
		/// run with --prepare-session and its exit code is used. A result of -1 means no answer
		/// yet.
		/// </summary>
		private async Task<bool> PreparePrevious() {
			if(busy||ticket!=null) return false;
			if(!ConsultationRecovery.NeedsPreparation()) return true;
			busy=true; start.Enabled=false; status.Text="이전 상담 상태 확인 중 · 재부팅 대기 중인 상담은 유지합니다.";
			try {
				int result=-1; LocalStatus local=null;
				if(ConsultationRecovery.KnownCoordinator())
					try { local=await Task.Run(()=>ConsultationInstall.Talk("STATUS")); if(local.Expires>QueueApi.Now && (local.State=="ready"||local.State=="rebooting"||local.State=="starting")) result=ConsultationRecovery.Resume; } catch {}
				if(result<0 && InstalledSupport.Available)
					result=await Task.Run(()=>InstalledSupport.Call("PREPARE",null));
				else if(result<0) {
					// The runas verb asks for elevation. If the user declines, Process.Start
					// throws a Win32Exception with code 1223, which the first catch handles.
					var p=new ProcessStartInfo(Application.ExecutablePath,"--prepare-session"){ UseShellExecute=true, Verb="runas"};
					using(var process=Process.Start(p)) { await Task.Run(()=>process.WaitForExit()); result=process.ExitCode; }
				}
				if(result==ConsultationRecovery.Ready) {
					DesktopBackground.Restore();
					status.Text="이전 상담 정리 완료 · 이름을 입력하고 상담을 접수해 주세요.";
					return true;
				}
				// Waiting leads to the monitor only when the consultation service still exists;
				// without it the user is told to retry later.
				if(result==ConsultationRecovery.Resume || (result==ConsultationRecovery.Waiting && ConsultationInstall.Exists("DORMEZO_Consultation"))) {
					// Hands control to MonitorForm modally, then closes this form. closing is set
					// first so FormClosing does not cancel the close and call End.
					timer.Stop(); Hide(); using(var monitor=new MonitorForm()) monitor.ShowDialog(); closing=true; Close();
					return false;
				}
				status.Text=result==ConsultationRecovery.Waiting?"서버 확인을 기다리고 있습니다. 재부팅 상담 기록은 보존했습니다. 잠시 후 다시 확인해 주세요.":"이전 상담 확인을 완료하지 못했습니다. 표시된 안내를 상담원에게 알려주세요.";
				return false;
			} catch(Win32Exception e) { status.Text=e.NativeErrorCode==1223?"관리자 승인이 취소됐습니다. 접수 시 이전 상태를 다시 확인합니다.":e.Message; return false; }
			catch(Exception e) { status.Text=e.Message; return false; }
			finally { busy=false; if(!IsDisposed) start.Enabled=true; }
		}
		/// <summary>
		/// Proceeds only after PreparePrevious returns true and the consent box is checked.
		/// </summary>
		private async Task Intake() {
			if(busy||ticket!=null||!(await PreparePrevious())) return;
			if(!consent.Checked) { MessageBox.Show("화면 공유·제어·파일 전송 동의를 확인해 주세요."); return; }
			busy=true; start.Enabled=false;
			try {
				// The server creates the request. Its customerToken authorises every later
				// customer call for this ticket.
				ticket=await api.Async<Ticket>("/v1/customer/requests",null,new { name=name.Text.Trim(), seat=selected.Number, capabilities="screen-control-files-v1", privacyMode=privacy.Checked, restartMode=reboot.Checked });
				customerToken=ticket.customerToken; lastSuccess=QueueApi.Now; status.Text=ticket.name+" 님이 상담원 "+ticket.seat+"번을 기다리고 있습니다.";
				// Locks the inputs so the name, seat and options cannot change after submission;
				// FinishLocal unlocks them.
				seats.Enabled=false; name.Enabled=false; consent.Enabled=false; privacy.Enabled=false; reboot.Enabled=false; end.Enabled=true;
			} catch(Exception e) { status.Text=e.Message; start.Enabled=true; }
			finally { busy=false; }
		}
		private async Task SignIn() {
			if(busy) return; busy=true;
			try {
				// On success the password is cleared and the seat list locked. The start button
				// then claims queue rows instead of signing in.
				login=await api.Async<Login>("/v1/agent/login",null,new { seat=selected.Number, password=password.Text });
				password.Clear(); password.Enabled=false; seats.Enabled=false;
				start.Text="선택한 고객 수락"; status.Text=selected.Name+" 로그인 완료 · 대기 고객을 선택하세요.";
			} catch(Exception e){ status.Text=e.Message; }
			finally { busy=false; }
		}
		private async Task Accept() {
			if(busy||login==null||ticket!=null||queue.SelectedItem==null) return; busy=true;
			try{
				// Claims the ticket with the agent token. The returned claimToken is stored for
				// later agent calls on this ticket.
				var row=(QueueRow)queue.SelectedItem; ticket=await api.Async<Ticket>("/v1/agent/requests/"+row.Ticket.id+"/claim",login.token,new { });
				claimToken=ticket.claimToken; lastSuccess=QueueApi.Now; status.Text=ticket.name+" 님의 연결을 준비하고 있습니다."; start.Enabled=false; end.Enabled=true;
			}catch(Exception e){ status.Text=e.Message; }
			finally { busy=false; }
		}
		/// <summary>
		/// Builds the state the temporary service needs: ticket, customer token, secret, current
		/// user SID and a fresh run id. An installed helper is used when available; otherwise an
		/// elevated copy of this program is run. Either path sets serviceMode, which moves Poll and
		/// End onto the local service.
		/// </summary>
		private async Task InstallTemporary() {
			var state=new ServiceState {
				Ticket=ticket, Token=customerToken, Secret=secret,
				OwnerSid=Data.UserSid(),
				RunId=Guid.NewGuid().ToString("N")
			};
			if(InstalledSupport.Available) {
				status.Text="설치된 지원 기능을 확인하고 이번 상담을 준비합니다.";
				// A non-zero code from the installed helper is a failed start, as a non-zero exit
				// from the elevated installer is below.
				if(await Task.Run(()=>InstalledSupport.Call("START",state))!=0) throw new IOException("임시 지원 서비스 설치가 완료되지 않았습니다.");
				serviceMode=true; supportStarted=true; return;
			}
			string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DORMEZO","Pending");
			// The state file goes in a per-user Pending folder. Its path is passed to the elevated
			// process, and the finally block deletes it whether or not installation succeeded.
			Data.PrivateDirectory(folder); string path=Path.Combine(folder,Guid.NewGuid().ToString("N")+".json");
			File.WriteAllText(path,Data.Json.Serialize(state),new UTF8Encoding(false));
			try {
				var p=new ProcessStartInfo(Application.ExecutablePath,"--install-session \""+path+"\"") { UseShellExecute=true, Verb="runas" };
				using(var process=Process.Start(p)) {
					await Task.Run(()=>process.WaitForExit());
					if(process.ExitCode!=0) throw new IOException("임시 지원 서비스 설치가 완료되지 않았습니다.");
				}
				serviceMode=true; supportStarted=true;
			} finally {
				File.Delete(path);
			}
		}
		/// <summary>
		/// Three paths: a customer in service mode, a direct customer, and a signed-in agent. When
		/// an error reaches the outer catch outside service mode, the request is ended and finished
		/// locally if lastSuccess is more than 45000 behind QueueApi.Now, or if the ticket is
		/// claimed or ready but no engine exists.
		/// </summary>
		private async Task Poll() {
			if(busy||closing||ending) return; busy=true;
			try{
				if(customer && ticket!=null){
					if(serviceMode) {
						// The cleaned marker is checked both before and after the awaited server
						// call, since cleanup can finish while the call is in flight.
						if(EndProgress.Cleaned()) { FinishLocal(); return; }
						Ticket remote=null;
						// An IOException from the server is swallowed so that the local service
						// status is still read and shown.
						try { remote=await api.Async<Ticket>(CustomerPath("status"),customerToken,new { }); } catch(IOException) { }
						if(ending) return;
						if(remote!=null && remote.state=="ready") supportStarted=true;
						if(EndProgress.Cleaned()) { FinishLocal(); return; }
						bool cleaned=remote!=null && remote.Ended;
						try {
							var local=await Task.Run(()=>ConsultationInstall.Talk("STATUS"));
							// An ended server ticket, or an ending or ended local state, counts as
							// ending. A cleanup-error state flags a repair.
							progress.Observe(cleaned||local.State=="ending"||local.State=="ended", local.State=="cleanup-error");
							status.Text=local.Message;
							if(ticket.privacy && local.State=="ready" && !cleaned) status.Text="상담원 "+local.Seat+"번 연결 준비 완료 · 지원 종료로 중단할 수 있습니다.\n"+PresentationStatus.Caption(local.Presentation);
						} catch { progress.Observe(true,false); status.Text="상담 서비스 상태 확인 중 · 종료 정리를 확인하고 있습니다."; }
						if(progress.RepairRequired) { end.Text="종료 정리 다시 시도"; end.Enabled=true; status.Text="종료 정리 확인이 필요합니다. '종료 정리 다시 시도'를 눌러 주세요."; }
						// lastSuccess advances even when the server call failed, so the timeout
						// rule never applies in service mode.
						lastSuccess=QueueApi.Now; return;
					}
					ticket=await api.Async<Ticket>(CustomerPath("heartbeat"),customerToken,new {}); lastSuccess=QueueApi.Now;
					if(ending) return;
					if(ticket.Ended) { FinishLocal(); return; }
					// The first heartbeat after the ticket is claimed records the desktop
					// background and a new secret. Privacy or reboot options require the elevated
					// service; otherwise an in-process engine starts.
					if(ticket.state=="claimed" && engine==null) {
						DesktopBackground.Remember(ticket.id,ticket.expires);
						secret=QueueApi.Secret();
						if(ticket.privacy || ticket.reboot) {
							status.Text="관리자 승인 후 이번 상담용 서비스를 준비합니다.";
							await InstallTemporary();
							return;
						} else {
							engine=new QueueEngine();
							// engine is reset to null on failure so the next tick retries the
							// start.
							try { engine.Start(true,null,secret,false); } catch { engine=null; throw; }
						}
					}
					if(engine!=null){
						// A second heartbeat reports the engine id and secret so the agent side
						// can connect. supportStarted turns true once the server reports ready.
						string peerId=engine.GetId(); ticket=await api.Async<Ticket>(CustomerPath("heartbeat"),customerToken,new { phoneId=peerId,secret=secret });
						supportStarted=ticket.state=="ready";
						status.Text="상담원 "+ticket.seat+"번에게 연결 준비 완료 · 지원 종료로 언제든 중단할 수 있습니다.";
					}
				} else if(!customer && login!=null) {
					if(ticket!=null) {
						ticket=await api.Async<Ticket>(AgentPath("heartbeat"),login.token,new { },claimToken); lastSuccess=QueueApi.Now;
						if(ending) return;
						if(ticket.Ended) { FinishLocal(); return; }
						if(ticket.state=="ready" && engine==null) {
							engine=new QueueEngine();
							// The agent engine connects using the peer id and secret the customer
							// reported through the server.
							try { engine.Start(false,ticket.peer,ticket.secret,false); } catch { engine=null; throw; }
							files.Enabled=true; reconnect.Enabled=true; restart.Enabled=ticket.reboot;
							status.Text=ticket.name+" 님 지원 중 · 화면 차단은 원격 창의 개인정보 보호 모드에서 켜세요.";
						}
					}
					try {
						var result=await api.Async<QueueList>("/v1/agent/queue",login.token);
						if(ending || closing) return;
						// The selection is kept across refreshes by ticket id. If that ticket is
						// gone, the first row is selected.
						var rows=result.requests.Where(IsWaiting).ToArray(); var keep=queue.SelectedItem as QueueRow;
						queue.BeginUpdate();
						try{
							queue.Items.Clear();
							foreach(var t in rows){ int i=queue.Items.Add(new QueueRow { Ticket=t }); if(keep!=null&&keep.Ticket.id==t.id) queue.SelectedIndex=i; }
							if(queue.SelectedIndex<0 && queue.Items.Count>0) queue.SelectedIndex=0;
						}finally{ queue.EndUpdate(); }
						alerts.Observe(rows,selected.Number);
						if(ticket==null){ start.Enabled=queue.Items.Count>0; status.Text=rows.Length==0?"새 접수를 기다리고 있습니다 · 최소화해도 알림이 옵니다.":"대기 "+rows.Length+"명 · 고객을 선택한 뒤 수락하면 연결됩니다."; }
					} catch(Exception e){ if(ticket==null) status.Text=e.Message; }
				}
			}catch(Exception e){ status.Text=e.Message; if(ticket!=null && !serviceMode && (QueueApi.Now-lastSuccess>45000 || (engine==null && (ticket.state=="claimed"||ticket.state=="ready")))) { try{ api.Call<Ticket>(customer?CustomerPath("end"):AgentPath("end"),customer?customerToken:login.token,new { }); }catch{} FinishLocal(); status.Text="지원을 시작하지 못해 접수를 종료했습니다. "+e.Message; } }
			finally { busy=false; }
		}
		/// <summary>
		/// Waits for any running Poll to finish, then checks ticket again because that Poll may
		/// already have finished the consultation.
		/// </summary>
		private async Task End() {
			if(ticket==null || ending) return; ending=true;
			try{
				while(busy) await Task.Delay(100);
				if(ticket==null) return;
				if(!customer && engine!=null) { engine.Dispose(); engine=null; }
				// When a repair is already known, CANCEL is skipped. A CANCEL reply of
				// cleanup-error, or a failed CANCEL call, also forces a repair.
				bool repair=serviceMode && progress.RepairRequired;
				if(serviceMode && !repair) {
					try { var local=await Task.Run(()=>ConsultationInstall.Talk("CANCEL")); repair=local.State=="cleanup-error"; } catch { repair=true; }
				}
				// A server error is only shown; local cleanup still continues.
				try{ await api.Async<Ticket>(customer?CustomerPath("end"):AgentPath("end"),customer?customerToken:login.token,new { }); }catch(Exception e){ status.Text=e.Message; }
				if(serviceMode) {
					// Without a known repair, the cleaned marker is polled up to 25 times, one
					// second apart.
					if(!repair) for(int i=0;i<25 && !EndProgress.Cleaned();i++) await Task.Delay(1000);
					if(!EndProgress.Cleaned()) {
						try { status.Text="관리자 승인 후 종료 정리를 확인합니다."; await EndProgress.Repair(); }
						catch { progress.Observe(true,true); status.Text="종료 정리 확인이 필요합니다. '종료 정리 다시 시도'를 눌러 주세요."; end.Text="종료 정리 다시 시도"; closing=false; return; }
					}
					// Cleanup is still unconfirmed, so ticket is kept and closing cleared, which
					// lets the relabelled end button retry End.
					if(!EndProgress.Cleaned()) { progress.Observe(true,true); status.Text="종료 정리 확인이 필요합니다. '종료 정리 다시 시도'를 눌러 주세요."; end.Text="종료 정리 다시 시도"; closing=false; return; }
				}
				FinishLocal();
			} finally { ending=false; }
		}
		private void FinishLocal() {
			if(engine!=null) { engine.Dispose(); engine=null; }
			// wasCustomer is read before supportStarted is reset. It decides whether the
			// completion dialog closes the form.
			bool wasCustomer=customer && supportStarted; supportStarted=false; progress.Reset();
			end.Text="지원 종료 / 접수 취소";
			ticket=null; customerToken=null; claimToken=null; secret=null; serviceMode=false; end.Enabled=false; files.Enabled=false; reconnect.Enabled=false; restart.Enabled=false; start.Enabled=true;
			// Seats unlock only when no agent is logged in, matching the guard in Choose.
			seats.Enabled=login==null; name.Enabled=true; consent.Enabled=true; privacy.Enabled=true; reboot.Enabled=true;
			status.Text="지원 종료 · 이번 상담의 연결과 자동 대기 권한을 해제했습니다.";
			// Agents count as having their wallpaper restored. For customers, the Restore result
			// is passed to CompletionForm.
			bool wallpaper=!customer || DesktopBackground.Restore(); if(customer) DesktopRefresh.Repaint();
			if(wasCustomer && !IsDisposed) { timer.Stop(); closing=true; Hide(); using(var done=new CompletionForm(wallpaper)) done.ShowDialog(); Close(); }
		}
		/// <summary>
		/// Keeps only waiting tickets for the seat this agent signed in to.
		/// </summary>
		private bool IsWaiting(Ticket x){ return x.state=="waiting" && x.seat==selected.Number; }
	}
}
