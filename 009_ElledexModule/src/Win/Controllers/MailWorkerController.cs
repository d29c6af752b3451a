/*
 * Tracks sent mails in Outlook and files each one against its task once the mail shows up in a
 * sent folder. Add writes a MailWorkerItem to a JSON file and pushes it into one of three Rx
 * subjects. Init subscribes to these as time-buffered batches that run DoWork on a pool thread.
 * Items whose mail is not found yet go back into the fast batch, then into a slower retry queue.
 * The static worker field links Add and Stop to the active instance, and LoadMailWorkerItems
 * replays saved files when the controller starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Win;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Mapi;
using Elledex.Module.Win.Controllers.BaseControllers;
using Elledex.Xpo;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;
using Task = System.Threading.Tasks.Task;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Disposables;
using Enum = System.Enum;
using Object = NetOffice.OutlookApi.Object;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;

namespace Elledex.Module.Win.Controllers {
	public class MailWorkerController : MainWinWindowController {
		/// <summary>
		/// Set in OnActivated; the static Add and Stop reach this instance's queues and item folder
		/// through it.
		/// </summary>
		static MailWorkerController worker;
		private string mailWorkerItemsPath;
		private readonly object lockObject = new object();
		/// <summary>
		/// Fast queue, batched every 2.067 s into DoWork.
		/// </summary>
		private readonly Subject<MailWorkerItem> mailObserver = new Subject<MailWorkerItem>();
		/// <summary>
		/// Slow retry queue, batched every 11.103 s; it feeds items back into mailObserver by
		/// FlowCount.
		/// </summary>
		private readonly Subject<MailWorkerItem> mailQueueObserver = new Subject<MailWorkerItem>();
		/// <summary>
		/// Fax confirmations, batched every 61.023 s straight into DoWork.
		/// </summary>
		private readonly Subject<MailWorkerItem> faxConfirmationQueueObserver = new Subject<MailWorkerItem>();
		private readonly CompositeDisposable dispColl = new CompositeDisposable();
		/// <summary>
		/// Stops a second activation from subscribing the queues again; Init sets it before its
		/// first await.
		/// </summary>
		bool isInit = false;
		public MailWorkerController() {
			// MailWorkerService (started at logon by ApplicationBuilder) works the queue; this older copy stays off so
			// one worker runs.
			Active["MailWorkerService"] = false;
		}

		protected  override async void OnActivated() {
			base.OnActivated();
			if(!isInit) {
				var init = Init();
				// Add reaches this instance once the items path is set; items it saves before the
				// queues subscribe are picked up by LoadMailWorkerItems at the end of Init.
				worker = this;
				await init;
			}
		}

		protected override void OnDeactivated() {
			base.OnDeactivated();
		}

		/// <summary>
		/// Returns at once; saving and queueing run on a pool thread. Null items are dropped, and
		/// any exception is recorded with ex.Save instead of reaching the caller.
		/// </summary>
		public static void Add(MailWorkerItem mwi) {
			Task.Run(() => {
				try {
					if(mwi.IsNull())
						return;
					worker.SaveMailWorkerItem(mwi);
					if(mwi.MailType == MailType.IncomingFaxConfirmation) {
						worker.faxConfirmationQueueObserver.OnNext(mwi);
					}
					else
						worker.mailObserver.OnNext(mwi);
				}
				catch (Exception ex) {
					ex.Save();
				}
			});
		}

		async Task DoWork(IEnumerable<MailWorkerItem> mails, CancellationToken cts) {
			Application olApp = null;
			MAPIFolder folder = null;
			try {
				System.Threading.Thread.CurrentThread.IsBackground = true;
				olApp = new Application();
				await Task.Delay(450);
				NetOffice.OutlookApi.MailItem entry = null;
				if(this.Application.IsNull())
					return;
				using (var objS = Application.CreateObjectSpace(typeof(Task))) {
					foreach (var mwi in mails) {
						var mailItem = default(Elledex.Mapi.MailItem);
						// After the 60 s token expires, the rest of the batch is pushed back into
						// the fast queue for the next batch instead of being searched now.
						if (cts.IsCancellationRequested) {
							mailObserver.OnNext(mwi);
							continue;
						}
						try {
							// If the stored folder IDs no longer resolve, the default Sent Items
							// folder is searched.
							folder = olApp.Session.GetFolderFromID(mwi.SaveSentMessageFolderEntryID, mwi.SaveSentMessageFolderStoreID);
						}catch (Exception ex) {
							folder = olApp.Session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
						}
						
						var mailIdProperty = "http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/X-FS-MailID/0x0000001F";
						// Single quotes are doubled so a MailID cannot end the DASL string literal
						// early.
						var filter = $"@SQL= {mailIdProperty} = '{mwi.MailID?.Replace("'", "''")}'";
						var item = folder.Items.Find(filter);
						entry = item as NetOffice.OutlookApi.MailItem;
						// Retry count: a mail not found for passes 1 to 5 goes back to the fast
						// queue, since it may still be waiting to be sent; on the sixth miss it
						// moves to the slow queue.
						if(entry.IsNull()) {
							mwi.FlowCount += 1;
							if(mwi.MailType == MailType.IncomingFaxConfirmation)
								faxConfirmationQueueObserver.OnNext(mwi);
							else if(mwi.FlowCount < 6)
								mailObserver.OnNext(mwi); //Schnelles Zustellen, da Email unter Umständen im Queue (SendingQueue) Folder liegen kann
							else
								mailQueueObserver.OnNext(mwi);
						}
						else {
							mailItem = entry.GetMailItemFromOlItem(default(MailSaveType), false, true, false);
							var task = objS.GetObjectByKey<Elledex.Module.BusinessObjects.Task>(mwi.TaskOid);
							if(task.IsNotNull()) { //Die Task könnte entfernt worden sein.
								// Without file options the mail is filed by the task and its contact.
								mwi.FilePathOptions ??= new() { Task = task, Contact = task.Contact };
								if(mwi.FilePathOptions.IsNotNull()) {
									mwi.FilePathOptions.DocumentSubject = mailItem.Subject;
									mwi.FilePathOptions.Template = mailItem.Subject;
									mwi.FilePathOptions.TemplatePath = mailItem.SourceFilePath;
									mwi.FilePathOptions.Contact = objS.GetObject<Contact>(mwi.FilePathOptions.Contact);
								}
								// Filing and deleting the item file happen only when DraftMailPath
								// is empty.
								if(mwi.DraftMailPath.IsEmpty()) {
									mailItem.DestinationFilePath = mwi.FilePathOptions.GetFilePath();
									// If the task's detail window is open, the entry is added
									// through that window's object space on the UI thread, and the
									// grid's row indexes are captured before and restored after.
									var win = Windows.FirstOrDefaultWindowDetailViewFromTaskID(task.Oid);
									if(win.IsNotNull()) {
										RunInUIThread(() => {
											win.TaskWindowAddBefore(out var taskObjSpace, out var newTask, out var topRowIndex, out var dataSourceRowIndex);
											newTask.CreateEmailTaskEntryAndMoveMailFile(taskObjSpace, mailItem, mwi.FilePathOptions.ContactOid, mwi.FilePathOptions.Oid);
											taskObjSpace.CommitChanges();
											mailItem.MarkOrDeleteMailInOutlook(false, GlobalConfig.Instance.DisableOlFlagComplete);
											win.TaskWindowAddAfter(topRowIndex, dataSourceRowIndex);
										});
									}
									else {
										// Without an open window, the entry is committed in the
										// batch object space, one commit per mail.
										task.CreateEmailTaskEntryAndMoveMailFile(objS, mailItem, mwi.FilePathOptions.ContactOid, mwi.FilePathOptions.Oid);
										objS.CommitChanges();
										mailItem.MarkOrDeleteMailInOutlook(false, GlobalConfig.Instance.DisableOlFlagComplete);
									}
									// The mail is filed, so its JSON file is no longer needed.
									DeleteMailWorkerItem(mwi);
								}
							}
						}
					}
				}
				await Task.Delay(1);
				return;
			}
			catch (Exception error) {
				// Errors go to the user on the UI thread and are not rethrown, so the Rx
				// subscription stays alive.
				RunInUIThread(() => error.ShowWithoutThrowException(this.Application));
			}
			finally {
				// The folder and Outlook objects are released even when the loop fails, so Outlook
				// COM objects are not left open.
				folder?.Dispose();

				olApp?.DisposeChildInstances();
				olApp?.Dispose(); //no error if called twice
				olApp?.ReleaseCom();
			}
		}

		async Task Init() {
			isInit = true;
			mailWorkerItemsPath = MiscellaneousExtensionsWin.GetLocalElledexFileOrFolderPath("MailWorkerItems");
			// Outside the debugger, the queues start 10 s after activation.
			if(!Debugger.IsAttached)
				await Task.Delay(10000);
			mailObserver.Buffer(TimeSpan.FromSeconds(2.067)).Where(x => x.Any()).Subscribe(async items => {
				var cts = new CancellationTokenSource(60000);
				try {
					await Task.Run(async () => {
						// One DoWork call per batch. Duplicates by MailID are removed, the newest
						// mails come first, and ties are ordered by MailType.
						var t = DoWork(items.Distinct(x => x.MailID).OrderByDescending(x => x.CreationTime).ThenBy(x => x.MailType).ToArray(), cts.Token);
						await t;
						return t;
					});
				}
				finally {
					cts?.Dispose();
				}
			}).AddToCompositeDisposable(dispColl);
			// Items below FlowCount 10, or at a multiple of 10, go back to DoWork. Others gain one
			// count and wait another batch. Example: 11 becomes 12 and is re-queued, until 20 is
			// sent to DoWork again.
			mailQueueObserver.Buffer(TimeSpan.FromSeconds(11.103)).Where<IList<MailWorkerItem>>(x => x.Any()).Subscribe(items => {
				var accItems = items.Where(x => x.IsNotNull()).Distinct(x => x.MailID).ToArray();
				for (int i = 0; i < accItems.Length; i++) {
					var item = accItems[i];
					if(item.FlowCount < 10 || item.FlowCount % 10 == 0) {
						mailObserver.OnNext(item);
					}
					else {
						item.FlowCount += 1;
						// Version-0 items are dropped once they pass 20 retries.
						if(item.Version == 0 && item.FlowCount > 20) {
							this.DeleteMailWorkerItem(item); //old style item
							continue;
						}
						else {
							Task.Run(() => {
								mailQueueObserver.OnNext(item);
							});
							continue;
						}
					}
				}
			}).AddToCompositeDisposable(dispColl);
			faxConfirmationQueueObserver.Buffer(TimeSpan.FromSeconds(61.023)).Where(x => x.Any()).Subscribe(async items => {
				var cts = new CancellationTokenSource(60000);
				try {
					await Task.Run(async () => {
						var t = DoWork(items.Distinct(x => x.MailID).ToArray(), cts.Token);
						await t;
						return t;
					});
				}
				finally {
					cts?.Dispose();
				}
			}).AddToCompositeDisposable(dispColl);
			// Runs after all three subscriptions exist, so the replayed items are not lost.
			await Task.Run(LoadMailWorkerItems);
		}

		public static void Stop() {
			// Disposes the three subscriptions; after that, items pushed by Add are no longer
			// processed.
			worker?.dispColl?.Dispose();
		}

		private void DeleteMailWorkerItem(MailWorkerItem mwi) {
			try {
                
				// Saving first makes sure FilePath is set before the file is moved.
				this.SaveMailWorkerItem(mwi);
				var file = new FileInfo(mwi.FilePath);
				this.MoveToTempAndDelete(file);
			}
			catch {
			}
		}

		private void SaveMailWorkerItem(MailWorkerItem mwi) {
			try {
				var dir = CreateMailWorkerItemsDirectory();
				mwi.Version = 1;
				// Under the debugger the path is always rebuilt; items with the same MailID share
				// one file.
				if(mwi.FilePath.IsEmptyOrWhiteSpace() || Debugger.IsAttached)
					mwi.FilePath = Path.Combine(dir.FullName, mwi.MailID + ".json");
				mwi.SaveToJsonFile(mwi.FilePath);
			}
			catch (Exception ex) {
				ex.Save($"MailID: {mwi.MailID} Subject: {mwi.Subject}");
			}
		}

		private void LoadMailWorkerItems() {
			try {
				var dir = CreateMailWorkerItemsDirectory();
				// Zero-length files are skipped.
				var files = dir.EnumerateFiles("*.json").Where(x => x.Length > 0).ToArray();
				foreach (var file in files) {
					try {
						var mwi = file.FullName.LoadFromJsonFile<MailWorkerItem>();
						// t.Days counts whole days. Fax confirmations under one day old and
						// unprocessed mails up to 25 days old are queued again; anything else is
						// removed.
						var t = DateTime.Now.Subtract(mwi.CreationTime);
						if(mwi.MailType == MailType.IncomingFaxConfirmation) {
							if(t.Days < 1 && mwi.MailType == MailType.IncomingFaxConfirmation)
								this.faxConfirmationQueueObserver.OnNext(mwi);
							else
								this.MoveToTempAndDelete(file);
						}
						else if(t.Days <= 25 && !mwi.IsProcessed)
							this.mailObserver.OnNext(mwi);
						else
							this.MoveToTempAndDelete(file);
					}
					catch (Exception ex) {
						ex.Save();
					}
				}
			}
			catch (Exception ex) {
				ex.Save();
			}
		}

		private DirectoryInfo CreateMailWorkerItemsDirectory() {
			var d = new DirectoryInfo(this.mailWorkerItemsPath);
			// Create does nothing if the folder already exists.
			d.Create();
			return d;
		}

		private void MoveToTempAndDelete(FileInfo file) {
			try {
				// The move and delete run on a pool thread without being awaited; the try covers
				// only starting the task.
				_ = Task.Run(() => {
					file.MoveTo(Path.Combine(Path.GetTempPath(), file.Name));
					file.Refresh();
					file.Delete();
				});
			}
			catch {
			}
		}
	}
}
