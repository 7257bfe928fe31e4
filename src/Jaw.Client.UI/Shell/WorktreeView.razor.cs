/*
 * Renders one channel's worktree inside a room as a browsable folder list and turns the user's
 * clicks into worktree changes sent through RoomService. Each render reads the tree from the
 * room's state. It then either hands the whole view to a text editor or history component for a
 * single item, or draws the breadcrumb bar, the add and upload controls, the item list with
 * per-item actions, and an optional list of deleted items. Buttons that change the tree (add,
 * upload, new version, move, delete, lock, restore, make current) appear only when May says the
 * room would accept that change from this user. Changes go through RunAsync, which shows _busy
 * while it runs and stores any returned message in _error; several callers check _error afterwards
 * to decide whether to close their form. View state lives in private fields keyed by item hex
 * strings and is reset in OnParametersSet whenever Channel changes.
 */
using Jaw.Client.UI.Media;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Client.UI.Worktrees;
using Jaw.Client.UI.Worktrees.Sync;
using Jaw.Core.Worktrees;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// The room's editable file tree.
/// </summary>
public class WorktreeView:ComponentBase
{
	/// <summary>
	/// Limit on files per upload pick. Picking 21 files gives an error and uploads none of them,
	/// rather than uploading the first 20.
	/// </summary>
	const int MaxFilesAtOnce=20;

	/// <summary>
	/// Fixed attachment used as the content of a SetContent change, only to ask May whether this
	/// user may upload a new version of an item before any file has been chosen.
	/// </summary>
	private static readonly Jaw.Core.Files.FileAttachment Probe=new("file","",0,new byte[32],[new byte[32]],[],0,0,[]);

	/// <summary>
	/// Hex of the folder being browsed; null means the top of the worktree. CurrentFolder clears it
	/// if that folder is gone or deleted.
	/// </summary>
	private string _folder;
	/// <summary>
	/// Which new-item form is open (Folder or File); None means the form is hidden.
	/// </summary>
	private WorktreeItemType _adding;
	private string _newName="";
	/// <summary>
	/// Whether the deleted-items list is expanded under the main list.
	/// </summary>
	private bool _showDeleted;
	/// <summary>
	/// Hex of the item whose rename/move row is open, or null. Only one item can be edited at a
	/// time.
	/// </summary>
	private string _editing;
	private string _editName="";
	/// <summary>
	/// Hex of the parent chosen in the move dropdown; the empty string means the top level, which
	/// MoveAsync turns into an empty id.
	/// </summary>
	private string _editParent="";
	/// <summary>
	/// Hex of the item whose versions list is expanded, or null.
	/// </summary>
	private string _versions;
	/// <summary>
	/// Hex of the item open in the text editor. While it is set and the item still exists, the
	/// editor replaces the whole view.
	/// </summary>
	private string _open;
	/// <summary>
	/// Hex of the item whose text history is shown. It takes over the view the same way, but only
	/// when no editor is open, because the editor is checked first.
	/// </summary>
	private string _history;
	private bool _syncPanel;
	/// <summary>
	/// Status text for a running operation. While it is non-null the spinner line shows and most
	/// action buttons and file pickers are disabled, so two operations are not started from this
	/// view at once.
	/// </summary>
	private string _busy;
	/// <summary>
	/// Message from the last failed operation, or null on success. Success checks in AddAsync,
	/// MoveAsync and UploadAsync rely on it being null.
	/// </summary>
	private string _error;
	/// <summary>
	/// Channel that the view state was last reset for; OnParametersSet compares it with Channel to
	/// notice a channel switch.
	/// </summary>
	private string _channelShown;

	/// <summary>
	/// Blazor diffs the output by the sequence numbers given to each builder call, so each call
	/// site keeps its own fixed number even inside loops and branches.
	/// </summary>
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		// Either step can come back null (unknown room or no worktree for this channel); both
		// cases show the same message.
		var state=Rooms.Get(Room)?.State;
		var tree=state?.Worktree(Channel);
		if(tree is null)
		{
			__builder.AddMarkupContent(0, "<div class=\"empty-list\">This worktree isn\'t available.</div>");
			return;
		}


		// The editor is only shown while the item is still in the tree. If the item vanished,
		// _open stays set but the list is drawn instead.
		if(_open is string opened && tree.Items.FirstOrDefault(i => i.Hex==opened) is {} openedItem)
		{
			__builder.OpenComponent<Jaw.Client.UI.Worktrees.TextEditorView>(1);
			__builder.AddComponentParameter(2, "Room", Room);
			__builder.AddComponentParameter(3, "Channel", Channel);
			__builder.AddComponentParameter(4, "Item", openedItem.Id);
			__builder.AddComponentParameter(5, "Name", tree.DisplayName(openedItem));
			__builder.AddComponentParameter(6, "NameOf", NameOf);
			__builder.AddComponentParameter(7, "OnClose", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, ()=>_open=null));
			// Keying on the hex makes Blazor build a fresh editor when a different item is opened,
			// rather than reusing the previous editor's state.
			__builder.SetKey(opened);
			__builder.CloseComponent();
			return;
		}

		// Same takeover as the editor, for the history view. It is reached only when no editor is
		// showing.
		if(_history is string shown && tree.Items.FirstOrDefault(i => i.Hex==shown) is {} historyItem)
		{
			__builder.OpenComponent<Jaw.Client.UI.Worktrees.TextHistoryView>(8);
			__builder.AddComponentParameter(9, "Room", Room);
			__builder.AddComponentParameter(10, "Channel", Channel);
			__builder.AddComponentParameter(11, "Item", historyItem.Id);
			__builder.AddComponentParameter(12, "Name", tree.DisplayName(historyItem));
			__builder.AddComponentParameter(13, "NameOf", NameOf);
			__builder.AddComponentParameter(14, "OnClose", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, ()=>_history=null));
			__builder.SetKey(shown);
			__builder.CloseComponent();
			return;
		}

		// CurrentFolder may reset _folder during this render, so a deleted folder falls back to
		// the top level.
		var folder=CurrentFolder(tree);
		var files=tree.Children(folder);
		__builder.OpenElement(15, "div");
		__builder.AddAttribute(16, "class", "worktree");
		__builder.OpenElement(17, "div");
		__builder.AddAttribute(18, "class", "worktree-bar");
		__builder.OpenElement(19, "nav");
		__builder.AddAttribute(20, "class", "worktree-path");
		__builder.AddAttribute(21, "aria-label", "Folder");
		__builder.OpenElement(22, "button");
		__builder.AddAttribute(23, "type", "button");
		__builder.AddAttribute(24, "class", "ghost");
		// The first crumb, labelled with the channel's name, always returns to the top level.
		__builder.AddAttribute(25, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()=>_folder=null));
		__builder.AddContent(26, (object)(ChannelName(state)));
		__builder.CloseElement();
		if(folder is not null)
		{
			// Crumbs run from the outermost ancestor down to the current folder. For folder b
			// inside a, the bar reads "files › a › b", where "files" stands for the channel name.
			foreach(var target in tree.PathTo(folder).Append(folder))
			{
				__builder.AddMarkupContent(27, "<span class=\"muted\">›</span>\r\n                        ");
				__builder.OpenElement(28, "button");
				__builder.AddAttribute(29, "type", "button");
				__builder.AddAttribute(30, "class", "ghost");
				__builder.AddAttribute(31, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()=>_folder=target.Hex));
				__builder.AddContent(32, (object)(tree.DisplayName(target)));
				__builder.CloseElement();
			}
		}

		__builder.CloseElement();
		__builder.AddMarkupContent(33, "\r\n            <div class=\"spacer\"></div>");
		// A new-folder change named "x" in the current folder is used only as a permission check.
		// If it is allowed, the new folder, new file and upload controls all appear together.
		if(May(WorktreeChange.NewItem(WorktreeItemType.Folder, folder?.Id ?? [],"x")))
		{
			__builder.OpenElement(34, "button");
			__builder.AddAttribute(35, "type", "button");
			__builder.AddAttribute(36, "class", "secondary");
			__builder.AddAttribute(37, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()=>ToggleNew(WorktreeItemType.Folder)));
			__builder.AddContent(38, "New folder");
			__builder.CloseElement();
			__builder.AddMarkupContent(39, "\r\n                ");
			__builder.OpenElement(40, "button");
			__builder.AddAttribute(41, "type", "button");
			__builder.AddAttribute(42, "class", "secondary");
			__builder.AddAttribute(43, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()=>ToggleNew(WorktreeItemType.File)));
			__builder.AddContent(44, "New text file");
			__builder.CloseElement();
			__builder.AddMarkupContent(45, "\r\n                ");
			__builder.OpenElement(46, "label");
			// The label is styled disabled while busy, and the InputFile inside it is disabled
			// too, so a second upload can't start.
			__builder.AddAttribute(47, "class", "button secondary " + ((_busy is null ? "" : "disabled")));
			__builder.AddMarkupContent(48, "\r\n                    Upload files\r\n                    ");
			__builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputFile>(49);
			// The folder is captured when the list is rendered, so uploads go to the folder that
			// was on screen when the files were picked.
			__builder.AddComponentParameter(50, "OnChange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Forms.InputFileChangeEventArgs>(this, (InputFileChangeEventArgs e) => UploadAsync(folder, e)));
			__builder.AddComponentParameter(51, "multiple", true);
			__builder.AddComponentParameter(52, "disabled", _busy is not null);
			__builder.AddComponentParameter(53, "class", "visually-hidden");
			__builder.CloseComponent();
			__builder.CloseElement();
		}

		// The deleted toggle only appears when something is deleted; its label shows the count
		// until the list is opened.
		if(tree.Deleted.Count>0)
		{
			__builder.OpenElement(54, "button");
			__builder.AddAttribute(55, "type", "button");
			__builder.AddAttribute(56, "class", "ghost");
			__builder.AddAttribute(57, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()=>_showDeleted=!_showDeleted));
			__builder.AddContent(58, (object)(_showDeleted ? "Hide deleted" : $"Deleted ({tree.Deleted.Count})"));
			__builder.CloseElement();
		}

		// Folder sync only appears when the optional FolderSyncService is registered and reports
		// no reason for being unavailable.
		if(FolderSync is {Unavailable: null} sync)
		{
			__builder.OpenElement(59, "button");
			__builder.AddAttribute(60, "type", "button");
			__builder.AddAttribute(61, "class", "ghost");
			__builder.AddAttribute(62, "aria-expanded", (object)(_syncPanel));
			__builder.AddAttribute(63, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()=>_syncPanel=!_syncPanel));
			// Three states: a session with no problem reads "Synced to a folder", a session with a
			// problem shows the warning, and no session offers to start one.
			__builder.AddContent(64, (object)(sync.Session(Room, Channel) is {Problem: null}?"Synced to a folder":sync.Session(Room, Channel)!=null?"⚠ Folder sync":"Sync to a folder"));
			__builder.CloseElement();
		}

		__builder.CloseElement();
		if(FolderSync is {Unavailable: null})
		{
			if(_syncPanel)
			{
				__builder.OpenComponent<Jaw.Client.UI.Worktrees.FolderSyncPanel>(65);
				__builder.AddComponentParameter(66, "Room", Room);
				__builder.AddComponentParameter(67, "Channel", Channel);
				__builder.AddComponentParameter(68, "OnClose", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, ()=>_syncPanel=false));
				__builder.CloseComponent();
			}

			// Pending-delete handling for folder sync is rendered whenever sync is available, even
			// when the panel is closed.
			__builder.OpenComponent<Jaw.Client.UI.Worktrees.FolderSyncDeletes>(69);
			__builder.AddComponentParameter(70, "Room", Room);
			__builder.AddComponentParameter(71, "Channel", Channel);
			__builder.CloseComponent();
		}

		{
			// One form serves both kinds of item; _adding decides the placeholder, the button text
			// and which path AddAsync takes.
			if(_adding!=WorktreeItemType.None)
			{
				__builder.OpenElement(72, "form");
				__builder.AddAttribute(73, "class", "row worktree-form");
				__builder.AddAttribute(74, "onsubmit", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.EventArgs>(this, ()=>AddAsync(folder)));
				__builder.OpenElement(75, "input");
				__builder.AddAttribute(76, "placeholder", (object)(_adding==WorktreeItemType.Folder?"Folder name":"notes.md"));
				__builder.AddAttribute(77, "maxlength", (object)(255));
				__builder.AddAttribute(78, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_newName));
				// Two-way binding: the input shows _newName and writes back to it on change,
				// before the submit handler reads it.
				__builder.AddAttribute(79, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _newName=__value, _newName));
				__builder.SetUpdatesAttributeName("value");
				__builder.CloseElement();
				__builder.AddMarkupContent(80, "\r\n                ");
				__builder.OpenElement(81, "button");
				__builder.AddAttribute(82, "type", "submit");
				__builder.AddAttribute(83, "disabled", _busy is not null);
				__builder.AddContent(84, (object)(_adding==WorktreeItemType.Folder ? "Make folder" : "Make file"));
				__builder.CloseElement();
				__builder.AddMarkupContent(85, "\r\n                ");
				__builder.OpenElement(86, "button");
				__builder.AddAttribute(87, "type", "button");
				__builder.AddAttribute(88, "class", "ghost");
				__builder.AddAttribute(89, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()=>_adding=WorktreeItemType.None));
				__builder.AddContent(90, "Cancel");
				__builder.CloseElement();
				__builder.CloseElement();
			}

			if(_busy is not null)
			{
				__builder.OpenElement(91, "p");
				__builder.AddAttribute(92, "class", "worktree-status");
				__builder.AddMarkupContent(93, "<span class=\"spinner\"></span> ");
				__builder.AddContent(94, (object)(_busy));
				__builder.CloseElement();
			}

			if(_error is not null)
			{
				__builder.OpenElement(95, "p");
				__builder.AddAttribute(96, "class", "error worktree-status");
				__builder.AddContent(97, (object)(_error));
				__builder.CloseElement();
			}

			// Health is only drawn when RoomService has it for this channel. Each disputed
			// snapshot gets its own alert before the general line about what is keeping the files.
			if(Rooms.WorktreeHealthOf(Room, Channel) is {} health)
			{
				foreach(var standing in health.Disputed)
				{
					__builder.OpenElement(98, "p");
					__builder.AddAttribute(99, "class", "notice error worktree-status");
					__builder.AddAttribute(100, "role", "alert");
					__builder.AddMarkupContent(101, "\r\n                    ⚠ ");
					__builder.AddContent(102, (object)(NameOf(standing.Snapshot.Author)));
					__builder.AddContent(103, "\'s snapshot of these files (");
					__builder.AddContent(104, (object)(When(standing.Snapshot.SentAt)));
					__builder.AddMarkupContent(105, ") doesn\'t match the changes it\r\n                    covers, say ");
					__builder.AddContent(106, (object)(string.Join(", ", standing.Mismatched.Select(NameOf))));
					__builder.AddMarkupContent(107, ".\r\n                    ");
					// A disputed snapshot may still count when the members who found it matches
					// have more say than those who found mismatches.
					__builder.AddContent(108, (object)(standing.Counts
                                    ? "It still counts: " + string.Join(", ", standing.Matched.Select(NameOf)) + " found it matches, with more say."
                                    : "It doesn\'t count."));
					__builder.AddMarkupContent(109, "\r\n                    Each check is signed; anyone holding the changes can check again.\r\n                ");
					__builder.CloseElement();
				}

				__builder.OpenElement(110, "p");
				__builder.AddAttribute(111, "class", "muted worktree-status");
				__builder.OpenElement(112, "small");
				__builder.AddContent(113, (object)(KeptText(health)));
				__builder.CloseElement();
				__builder.CloseElement();
			}

			// An empty folder still renders the empty ul after this message.
			if(files.Count==0)
			{
				__builder.OpenElement(114, "p");
				__builder.AddAttribute(115, "class", "empty-list");
				__builder.AddContent(116, (object)(folder is null
                            ? "No files here yet. Upload some, or make a folder."
                            : "This folder is empty."));
				__builder.CloseElement();
			}

			__builder.OpenElement(117, "ul");
			__builder.AddAttribute(118, "class", "worktree-list");
			foreach(var it in files)
			{
				// Current can be null, for example for a folder or a text item that has only
				// edits. In that case the size is skipped and the line shows who created the item
				// and when.
				var current = it.Current;
				__builder.OpenElement(119, "li");
				__builder.AddAttribute(120, "class", "worktree-item");
				__builder.OpenElement(121, "span");
				__builder.AddAttribute(122, "class", "attachment-icon");
				__builder.AddAttribute(123, "aria-hidden", "true");
				__builder.AddContent(124, (object)(it.Type==WorktreeItemType.Folder?"📁":"📄"));
				__builder.CloseElement();
				__builder.AddMarkupContent(125, "\r\n                    ");
				__builder.OpenElement(126, "span");
				__builder.AddAttribute(127, "class", "who");
				// Only folders are links; clicking one opens it by setting _folder.
				if(it.Type==WorktreeItemType.Folder)
				{
					__builder.OpenElement(128, "button");
					__builder.AddAttribute(129, "type", "button");
					__builder.AddAttribute(130, "class", "link");
					__builder.AddAttribute(131, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()=>_folder=it.Hex));
					__builder.AddContent(132, (object)(tree.DisplayName(it)));
					__builder.CloseElement();
				}
				else
				{
					__builder.OpenElement(133, "span");
					__builder.AddContent(134, (object)(tree.DisplayName(it)));
					__builder.CloseElement();
				}

				__builder.OpenElement(135, "small");
				if(current is not null)
				{
					__builder.OpenElement(136, "span");
					__builder.AddContent(137, (object)(Size(current.Content.Size)));
					__builder.AddMarkupContent(138, " · ");
					__builder.CloseElement();
				}

				__builder.OpenElement(139, "span");
				__builder.AddContent(140, (object)(current is not null
                                        ? $"{NameOf(current.Author)}, {When(current.SentAt)}"
                                        : $"{NameOf(it.CreatedBy)}, {When(it.CreatedAt)}"));
				__builder.CloseElement();
				// The lock marker comes from the tree's own lock check, not directly from the
				// item's Locked flag, which drives the lock button below.
				if(tree.IsLocked(it))
				{
					__builder.AddMarkupContent(141, "<span title=\"Only people who can manage files can change it\"> · 🔒 locked</span>");
				}

				// At-risk comes from RoomService for this room, channel and item. The tooltip
				// explains that someone who can edit here has to open the worktree for it to be
				// kept.
				if(Rooms.IsAtRisk(Room, Channel, it))
				{
					__builder.AddMarkupContent(142, "<span class=\"at-risk\" title=\"Nodes keep files about 30 days. This one hasn\'t been kept for a while: it will be dropped soon unless someone who can edit here opens this worktree.\"> · ⚠ at risk</span>");
				}

				__builder.CloseElement();
				__builder.CloseElement();
				__builder.AddMarkupContent(143, "\r\n                    ");
				__builder.OpenElement(144, "span");
				__builder.AddAttribute(145, "class", "worktree-actions");
				// Only items LiveTextSession can edit get an editor button. It reads "Edit" when
				// this user may edit the text at the item's current generation, and "Open"
				// otherwise.
				if(LiveTextSession.IsEditable(it))
				{
					__builder.OpenElement(146, "button");
					__builder.AddAttribute(147, "type", "button");
					__builder.AddAttribute(148, "class", "secondary");
					__builder.AddAttribute(149, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()=>_open=it.Hex));
					__builder.AddContent(150, (object)(Rooms.MayEditText(Room, Channel, it.Id, it.Generation)?"Edit":"Open"));
					__builder.CloseElement();
					// History is offered once the text has any accepted edits or labels.
					if(it.TextEdits.Count>0 || it.Labels.Count>0)
					{
						__builder.OpenElement(151, "button");
						__builder.AddAttribute(152, "type", "button");
						__builder.AddAttribute(153, "class", "ghost");
						__builder.AddAttribute(154, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()=>_history=it.Hex));
						__builder.AddContent(155, "History");
						__builder.CloseElement();
					}
				}

				// Download needs something to build the file from: a stored version, or text edits
				// that DownloadCurrentAsync can compose.
				if(current is not null || it.TextEdits.Count>0)
				{
					__builder.OpenElement(156, "button");
					__builder.AddAttribute(157, "type", "button");
					__builder.AddAttribute(158, "class", "secondary");
					__builder.AddAttribute(159, "disabled", _busy is not null);
					__builder.AddAttribute(160, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()=>DownloadCurrentAsync(it)));
					__builder.AddContent(161, "Download");
					__builder.CloseElement();
				}

				// The versions list is only worth showing when there is more than one version;
				// clicking the button on the open item closes it again.
				if(it.Versions.Count>1)
				{
					__builder.OpenElement(162, "button");
					__builder.AddAttribute(163, "type", "button");
					__builder.AddAttribute(164, "class", "ghost");
					__builder.AddAttribute(165, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()=>_versions=_versions==it.Hex?null:it.Hex));
					__builder.AddContent(166, "Versions (");
					__builder.AddContent(167, (object)(it.Versions.Count));
					__builder.AddContent(168, ")");
					__builder.CloseElement();
				}

				// New version uses the fixed Probe content in the permission check, because the
				// real file isn't known until it is picked.
				if(LiveTextSession.IsEditable(it) && May(new(WorktreeOp.SetContent, it.Id, WorktreeItemType.None, [],"", Probe)))
				{
					__builder.OpenElement(169, "label");
					__builder.AddAttribute(170, "class", "button ghost " + ((_busy is null ? "" : "disabled")));
					__builder.AddAttribute(171, "title", "Replace it with a new version; the old one stays in its versions");
					__builder.AddMarkupContent(172, "\r\n                                New version\r\n                                ");
					__builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputFile>(173);
					__builder.AddComponentParameter(174, "OnChange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Forms.InputFileChangeEventArgs>(this, (InputFileChangeEventArgs e) => UploadVersionAsync(it, e)));
					__builder.AddComponentParameter(175, "disabled", _busy is not null);
					__builder.AddComponentParameter(176, "class", "visually-hidden");
					__builder.CloseComponent();
					__builder.CloseElement();
				}

				// Move is checked with a placeholder name "x", no parent and no content. If it is
				// allowed, the row offers rename and move together.
				if(May(new(WorktreeOp.Move, it.Id, WorktreeItemType.None, [],"x", null)))
				{
					__builder.OpenElement(177, "button");
					__builder.AddAttribute(178, "type", "button");
					__builder.AddAttribute(179, "class", "ghost");
					__builder.AddAttribute(180, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()=>StartEdit(it)));
					__builder.AddContent(181, (object)(_editing == it.Hex ? "Cancel" : "Rename or move"));
					__builder.CloseElement();
				}

				if(May(WorktreeChange.Simple(WorktreeOp.Delete, it.Id)))
				{
					__builder.OpenElement(182, "button");
					__builder.AddAttribute(183, "type", "button");
					__builder.AddAttribute(184, "class", "ghost");
					__builder.AddAttribute(185, "disabled", _busy is not null);
					__builder.AddAttribute(186, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()=>ChangeAsync(it,WorktreeOp.Delete)));
					__builder.AddContent(187, "Delete");
					__builder.CloseElement();
				}

				// The same button locks or unlocks depending on the item's current Locked flag,
				// and the permission check asks about that exact operation.
				if(May(WorktreeChange.Simple(it.Locked ? WorktreeOp.Unlock : WorktreeOp.Lock, it.Id)))
				{
					__builder.OpenElement(188, "button");
					__builder.AddAttribute(189, "type", "button");
					__builder.AddAttribute(190, "class", "ghost");
					__builder.AddAttribute(191, "disabled", _busy is not null);
					__builder.AddAttribute(192, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()=>ChangeAsync(it,it.Locked?WorktreeOp.Unlock:WorktreeOp.Lock)));
					__builder.AddContent(193, (object)(it.Locked ? "Unlock" : "Lock"));
					__builder.CloseElement();
				}

				__builder.CloseElement();
				__builder.CloseElement();
				// The rename/move form is an extra list row directly under its item.
				if(_editing == it.Hex)
				{
					__builder.OpenElement(194, "li");
					__builder.AddAttribute(195, "class", "worktree-item");
					__builder.OpenElement(196, "form");
					__builder.AddAttribute(197, "class", "row worktree-form");
					__builder.AddAttribute(198, "onsubmit", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.EventArgs>(this, ()=>MoveAsync(it)));
					__builder.OpenElement(199, "label");
					__builder.AddContent(200, "Name ");
					__builder.OpenElement(201, "input");
					__builder.AddAttribute(202, "maxlength", (object)(255));
					__builder.AddAttribute(203, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_editName));
					__builder.AddAttribute(204, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _editName=__value, _editName));
					__builder.SetUpdatesAttributeName("value");
					__builder.CloseElement();
					__builder.CloseElement();
					__builder.AddMarkupContent(205, "\r\n                            ");
					__builder.OpenElement(206, "label");
					__builder.AddMarkupContent(207, "\r\n                                In\r\n                                ");
					// Choosing an option writes its value to _editParent: the top option has an
					// empty value, and each folder option has that folder's hex.
					__builder.OpenElement(208, "select");
					__builder.AddAttribute(209, "style", "width: auto");
					__builder.AddAttribute(210, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_editParent));
					__builder.AddAttribute(211, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _editParent=__value, _editParent));
					__builder.SetUpdatesAttributeName("value");
					__builder.OpenElement(212, "option");
					__builder.AddAttribute(213, "value");
					__builder.AddContent(214, (object)(ChannelName(state)));
					__builder.AddContent(215, " (top)");
					__builder.CloseElement();
					// FoldersFor leaves out the item itself and everything inside it, so a folder
					// can't be moved into its own subtree.
					foreach(var folderChoice in FoldersFor(tree, it))
					{
						__builder.OpenElement(216, "option");
						__builder.AddAttribute(217, "value", folderChoice.Hex);
						__builder.AddContent(218, (object)(PathText(tree, folderChoice)));
						__builder.CloseElement();
					}

					__builder.CloseElement();
					__builder.CloseElement();
					__builder.AddMarkupContent(219, "\r\n                            ");
					__builder.OpenElement(220, "button");
					__builder.AddAttribute(221, "type", "submit");
					__builder.AddAttribute(222, "disabled", _busy is not null);
					__builder.AddContent(223, "Save");
					__builder.CloseElement();
					__builder.CloseElement();
					__builder.CloseElement();
				}

				// Versions are listed newest first. The reversed ol numbers them downward, so the
				// newest version keeps the highest number.
				if(_versions == it.Hex)
				{
					__builder.OpenElement(224, "li");
					__builder.AddAttribute(225, "class", "worktree-item worktree-versions");
					__builder.OpenElement(226, "ol");
					__builder.AddAttribute(227, "reversed");
					foreach(var version in it.Versions.Reverse())
					{
						__builder.OpenElement(228, "li");
						__builder.OpenElement(229, "span");
						__builder.AddContent(230, (object)(Size(version.Content.Size)));
						__builder.AddMarkupContent(231, " · ");
						__builder.AddContent(232, (object)(NameOf(version.Author)));
						__builder.AddContent(233, ", ");
						__builder.AddContent(234, (object)(When(version.SentAt)));
						__builder.AddContent(235, (object)(version==current?" · current":""));
						__builder.CloseElement();
						__builder.AddMarkupContent(236, "\r\n                                    ");
						__builder.OpenElement(237, "button");
						__builder.AddAttribute(238, "type", "button");
						__builder.AddAttribute(239, "class", "ghost");
						__builder.AddAttribute(240, "disabled", _busy is not null);
						// Each version downloads its own stored content under the item's current
						// name.
						__builder.AddAttribute(241, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()=>DownloadAsync(version.Content,it.Name)));
						__builder.AddContent(242, "Download");
						__builder.CloseElement();
						// Make current is offered for every version except the one equal to
						// Current, when a SetContent with that version's content would be
						// accepted.
						if(version!=current && May(new(WorktreeOp.SetContent, it.Id, WorktreeItemType.None, [],"", version.Content)))
						{
							__builder.OpenElement(243, "button");
							__builder.AddAttribute(244, "type", "button");
							__builder.AddAttribute(245, "class", "ghost");
							__builder.AddAttribute(246, "disabled", _busy is not null);
							__builder.AddAttribute(247, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()=>RestoreVersionAsync(it,version)));
							__builder.AddContent(248, "Make current");
							__builder.CloseElement();
						}

						__builder.CloseElement();
					}

					__builder.CloseElement();
					__builder.CloseElement();
				}
			}
		}

		__builder.CloseElement();
		// The deleted list sits outside the main list and depends on both the toggle and there
		// still being deleted items.
		if(_showDeleted && tree.Deleted.Count>0)
		{
			__builder.AddMarkupContent(249, "<h3 class=\"worktree-heading\">Deleted</h3>\r\n            ");
			__builder.AddMarkupContent(250, "<p class=\"muted\"><small>Deleted files stay here while the room\'s nodes keep their history.</small></p>\r\n            ");
			__builder.OpenElement(251, "ul");
			__builder.AddAttribute(252, "class", "worktree-list");
			foreach(var gone in tree.Deleted)
			{
				__builder.OpenElement(253, "li");
				__builder.AddAttribute(254, "class", "worktree-item");
				__builder.OpenElement(255, "span");
				__builder.AddAttribute(256, "class", "attachment-icon");
				__builder.AddAttribute(257, "aria-hidden", "true");
				__builder.AddContent(258, (object)(gone.Type==WorktreeItemType.Folder?"📁":"📄"));
				__builder.CloseElement();
				__builder.AddMarkupContent(259, "\r\n                        ");
				__builder.OpenElement(260, "span");
				__builder.AddAttribute(261, "class", "who");
				__builder.OpenElement(262, "span");
				// The path is built from raw Name values, not from DisplayName as in the main
				// list. For item c in a › b it reads "a › b › c".
				__builder.AddContent(263, (object)(string.Join(" › ", tree.PathTo(gone).Select(p => p.Name).Append(gone.Name))));
				__builder.CloseElement();
				__builder.AddMarkupContent(264, "\r\n                            ");
				__builder.OpenElement(265, "small");
				__builder.AddContent(266, "deleted by ");
				// DeletedBy may be unknown, in which case the text says "someone".
				__builder.AddContent(267, (object)(gone.DeletedBy is {} by ? NameOf(by) : "someone"));
				__builder.AddContent(268, ", ");
				__builder.AddContent(269, (object)(When(gone.ChangedAt)));
				__builder.CloseElement();
				__builder.CloseElement();
				__builder.AddMarkupContent(270, "\r\n                        ");
				__builder.OpenElement(271, "span");
				__builder.AddAttribute(272, "class", "worktree-actions");
				if(May(WorktreeChange.Simple(WorktreeOp.Restore, gone.Id)))
				{
					__builder.OpenElement(273, "button");
					__builder.AddAttribute(274, "type", "button");
					__builder.AddAttribute(275, "class", "secondary");
					__builder.AddAttribute(276, "disabled", _busy is not null);
					__builder.AddAttribute(277, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ()=>ChangeAsync(gone,WorktreeOp.Restore)));
					__builder.AddContent(278, "Restore");
					__builder.CloseElement();
				}

				__builder.CloseElement();
				__builder.CloseElement();
			}

			__builder.CloseElement();
		}

		__builder.CloseElement();
	}


	/// <summary>
	/// Room whose state, worktree and permission checks this view reads; it is also passed to the
	/// editor, history and sync components.
	/// </summary>
	[Microsoft.AspNetCore.Components.Parameter]
	[Microsoft.AspNetCore.Components.EditorRequired]
	public Jaw.Core.Objects.SealedObjectId Room{get;set;}

	/// <summary>
	/// Channel whose worktree is shown. A change to it resets the view state in OnParametersSet.
	/// </summary>
	[Microsoft.AspNetCore.Components.Parameter]
	[Microsoft.AspNetCore.Components.EditorRequired]
	public string Channel{get;set;}="";

	/// <summary>
	/// Turns a user id into a display name for authors, checkers and deleters. It is also handed to
	/// the editor and history views.
	/// </summary>
	[Microsoft.AspNetCore.Components.Parameter]
	[Microsoft.AspNetCore.Components.EditorRequired]
	public Func<Jaw.Core.Identity.UserId,string> NameOf{get;set;}

	[Microsoft.AspNetCore.Components.Inject]
	private IServiceProvider Services{get;set;}

	[Microsoft.AspNetCore.Components.Inject]
	private NodeConnection Connection{get;set;}

	[Microsoft.AspNetCore.Components.Inject]
	private RoomService Rooms{get;set;}

	/// <summary>
	/// Resolved on each access. It is null when the service isn't registered, which hides all
	/// folder-sync UI.
	/// </summary>
	private FolderSyncService FolderSync=>Services.GetService(typeof(FolderSyncService))as FolderSyncService;


	/// <summary>
	/// Switching channel clears everything that points at items or panels of the old channel, such
	/// as an open editor or the current folder, since those hexes would mean nothing in the new
	/// tree.
	/// </summary>
	protected override void OnParametersSet()
	{
		if(_channelShown!=Channel)
		{
			_channelShown=Channel;
			_folder=null;
			_open=null;
			_history=null;
			_syncPanel=false;
			_editing=null;
			_versions=null;
			_error=null;
		}

		// Called on every parameter set, not only on channel changes.
		Rooms.MaintainWorktreeAsync(Room,Channel);
	}

	/// <summary>
	/// With a newest snapshot it names its time and author, then either the members who checked it
	/// or a note that nobody else can view the files. Without one it explains that nothing counts
	/// yet.
	/// </summary>
	private string KeptText(WorktreeHealth health)
	{
		return health.Newest is {} newest
			?$"Kept by a snapshot from {When(newest.Snapshot.SentAt)} by {NameOf(newest.Snapshot.Author)}"
				+(newest.Matched.Count>0?", checked by "+string.Join(", ",newest.Matched.Select(NameOf))+".":" (nobody else can view these files).")
			:"Nodes keep changes for about 30 days; members\' apps snapshot these files to keep them longer. No snapshot counts yet.";
	}

	/// <summary>
	/// Falls back to "files" when the channel isn't found or has no name.
	/// </summary>
	private string ChannelName(Jaw.Core.Rooms.RoomState state)=>state.Channel(Channel)?.Name??"files";

	/// <summary>
	/// Looks the folder up by hex on every render. If it no longer exists or is deleted, browsing
	/// drops back to the top level and stays there.
	/// </summary>
	private WorktreeItem CurrentFolder(Jaw.Core.Worktrees.Worktree tree)
	{
		if(_folder is null)return null;
		var item=tree.Items.FirstOrDefault(i => i.Hex==_folder);
		if(item is null || tree.IsDeleted(item))
		{
			_folder=null;
			return null;
		}
		return item;
	}

	/// <summary>
	/// So the add/save/delete/lock buttons show only what the room will
	/// accept from this user.
	/// </summary>
	private bool May(WorktreeChange change)=>Rooms.MayChangeWorktree(Room,Channel,change);

	/// <summary>Every live folder a move could put an item into.</summary>
	private static IEnumerable<WorktreeItem> FoldersFor(Jaw.Core.Worktrees.Worktree tree,WorktreeItem item)
		=>tree.Items
			.Where(f => f.Type==WorktreeItemType.Folder && !tree.IsDeleted(f) && !ReferenceEquals(f,item)
				&& !tree.PathTo(f).Contains(item)) // Not into itself or anything inside it.
			.OrderBy(f => PathText(tree,f), StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Ancestors then the folder, joined with " › ". For b inside a it gives "a › b", which also
	/// serves as the sort key in FoldersFor.
	/// </summary>
	private static string PathText(Jaw.Core.Worktrees.Worktree tree,WorktreeItem folder)
		=>string.Join(" › ",tree.PathTo(folder).Select(tree.DisplayName).Append(tree.DisplayName(folder)));

	private void ToggleNew(WorktreeItemType type)
	{
		// Clicking the same kind again closes the form; clicking the other kind switches to it.
		// Either way the typed name is cleared.
		_adding=_adding==type?WorktreeItemType.None:type;
		_newName="";
	}

	/// <summary>
	/// Toggles the rename/move row. Opening it pre-fills the current name and parent, with an empty
	/// parent meaning the top level.
	/// </summary>
	private void StartEdit(WorktreeItem item)
	{
		_error=null;
		if(_editing==item.Hex){ _editing=null; return; }
		_editing=item.Hex;
		_editName=item.Name;
		_editParent=item.Parent??"";
	}

	/// <summary>
	/// Folders go through AddWorktreeFolderAsync with the name as typed. Files are built as a
	/// change first, so the new item's id is known and the editor can open on it once the add
	/// succeeds.
	/// </summary>
	private async Task AddAsync(WorktreeItem folder)
	{
		if(_adding==WorktreeItemType.Folder)
		{
			await RunAsync("Making the folder…",()=>Rooms.AddWorktreeFolderAsync(Room,Channel,folder?.Id??[],_newName));
		}
		else
		{
			// The file name is trimmed, and a null name becomes empty.
			var change=WorktreeChange.NewItem(WorktreeItemType.File, folder?.Id??[], (_newName??"").Trim());
			await RunAsync("Making the file…",()=>Rooms.AddWorktreeItemAsync(Room,Channel,change));
			// change.Item is the new file's id; as hex it matches the item's Hex, so the editor
			// opens it once it appears in the tree.
			if(_error is null) _open=Convert.ToHexString(change.Item);
		}
		// On failure the form stays open with the typed name, so the user can correct it and
		// retry.
		if(_error is null) _adding=WorktreeItemType.None;
	}

	private async Task MoveAsync(WorktreeItem item)
	{
		// The empty string (the top option) becomes an empty parent id; any other value is a
		// folder hex from the dropdown.
		var parent=_editParent.Length==0?[]:Convert.FromHexString(_editParent);
		await RunAsync("Saving…",()=>Rooms.MoveWorktreeItemAsync(Room,Channel,item.Id,parent,_editName));
		// The rename/move row only closes when the save succeeded.
		if(_error is null) _editing=null;
	}

	/// <summary>
	/// Delete, restore, lock and unlock all share this path. Only the status text differs:
	/// "Deleting…", "Restoring…", or "Saving…" for the rest.
	/// </summary>
	private Task ChangeAsync(WorktreeItem item,WorktreeOp op)
		=>RunAsync(op switch{WorktreeOp.Delete=>"Deleting…",WorktreeOp.Restore=>"Restoring…",_=>"Saving…"},
			()=>Rooms.ChangeWorktreeItemAsync(Room,Channel,item.Id,op));

	/// <summary>
	/// Restoring sends that version's existing content back to RoomService as the item's content.
	/// </summary>
	private Task RestoreVersionAsync(WorktreeItem item,WorktreeVersion version)
		=>RunAsync("Saving…",()=>Rooms.RestoreWorktreeVersionAsync(Room,Channel,item.Id,version.Content));

	/// <summary>
	/// The node limit is fetched once for the whole pick. Files are then read and uploaded one at a
	/// time, in pick order.
	/// </summary>
	private async Task UploadAsync(WorktreeItem folder,InputFileChangeEventArgs e)
	{
		_error=null;
		var max=await MaxBytesAsync();
		if(max is null) return;

		// Too many files is refused outright, before anything is read.
		if(e.FileCount>MaxFilesAtOnce)
		{
			_error=$"Pick up to {MaxFilesAtOnce} files at once.";
			return;
		}
		foreach(var file in e.GetMultipleFiles(MaxFilesAtOnce))
		{
			var data=await ReadAsync(file,max.Value);
			// A file over the limit stops the loop. Files before it stay uploaded and later ones
			// are skipped.
			if(data is null) return;
			var name=file.Name;
			await RunAsync("Uploading "+name+"…",
				()=>Rooms.AddWorktreeFileAsync(Room,Channel,folder?.Id??[],name,file.ContentType,data,Progress(name)));
			// A failed upload also stops the loop, leaving its message in _error.
			if(_error is not null) return;
		}
	}

	/// <summary>
	/// Replaces one item's content with a single picked file, under the same size limit as uploads.
	/// </summary>
	private async Task UploadVersionAsync(WorktreeItem item,InputFileChangeEventArgs e)
	{
		_error=null;
		var max=await MaxBytesAsync();
		if(max is null) return;
		var data=await ReadAsync(e.File,max.Value);
		if(data is null) return;
		await RunAsync("Uploading "+item.Name+"…",
			()=>Rooms.UploadWorktreeVersionAsync(Room,Channel,item.Id,e.File.ContentType,data,Progress(item.Name)));
	}

	/// <summary>The ceiling the connected node takes, asked once per upload.</summary>
	private async Task<long?> MaxBytesAsync()
	{
		// No limits from the node means it doesn't take files; the error is set and callers stop.
		var limits=await Connection.GetFileLimitsAsync();
		if(limits is null)
		{
			_error="Your node doesn\'t accept files yet.";
			return null;
		}
		// The node's limit is capped at FileAttachment.MaxFileSize, and a limit of zero or less
		// means that ceiling alone. A node limit of 5 MB below the ceiling gives 5 MB.
		return limits.MaxFileBytes>0?Math.Min(limits.MaxFileBytes,Core.Files.FileAttachment.MaxFileSize):Core.Files.FileAttachment.MaxFileSize;
	}

	/// <summary>
	/// Files over the limit are refused before any bytes are read. Otherwise the whole file is
	/// buffered in memory and returned as one array.
	/// </summary>
	private async Task<byte[]> ReadAsync(IBrowserFile file,long max)
	{
		if(file.Size>max)
		{
			_error=$"{file.Name} is {Size(file.Size)}; your node takes files up to {Size(max)}.";
			return null;
		}
		// The reading status is left set; the RunAsync that follows replaces it and clears it when
		// done.
		_busy="Reading "+file.Name+"…";
		StateHasChanged();
		// Passing max to OpenReadStream makes the stream allow exactly the size already checked.
		await using var stream=file.OpenReadStream(max);
		using var buffer=new MemoryStream();
		await stream.CopyToAsync(buffer);
		return buffer.ToArray();
	}

	/// <summary>
	/// Builds a progress callback for one file. Integer percent from done and total: 3 of 8 gives
	/// 300/8 = 37%. A total of 0 or 1 shows the plain uploading text.
	/// </summary>
	private Action<int,int> Progress(string name)=>(done,total)=>
	{
		_busy=total>1?$"Uploading {name}: {done*100/total}%":"Uploading "+name+"…";
		// InvokeAsync runs the re-render on the component's dispatcher, so the callback may be
		// called from outside it.
		InvokeAsync(StateHasChanged);
	};

	/// <summary>
	/// Plain stored files download their bytes directly; text that has edits is composed and saved
	/// as UTF-8.
	/// </summary>
	private async Task DownloadCurrentAsync(WorktreeItem item)
	{
		// A text item's saved versions (and any accepted edits) are one
		// file, the way LiveTextSession.OpenAsync shows them.
		if(item.TextEdits.Count==0 && item.Current is {} version)
		{
			await DownloadAsync(version.Content,item.Name);
			return;
		}

		_error=null;
		// Saving needs IMediaTools from the service provider; without it the download is refused
		// with a message.
		if(Services.GetService(typeof(IMediaTools)) is not IMediaTools media)
		{
			_error="Files can\'t be saved on this device.";
			return;
		}
		_busy="Downloading "+item.Name+"…";
		StateHasChanged();
		try
		{
			// A null result means the text couldn't be put together from anyone who holds it.
			if(await LiveTextSession.ComposeAsync(Rooms,item) is {} text)
			{
				await media.SaveAsync(System.Text.Encoding.UTF8.GetBytes(text),item.Name,
					item.Current?.Content.MimeType is {Length:>0} mime?mime:"text/plain");
				return;
			}
			_error=item.Name+" isn\'t available right now: no node or member has it at the moment.";
		}
		finally
		{
			// Cleared in finally, so the busy state ends even if saving throws.
			_busy=null;
		}
	}

	/// <summary>
	/// Fetches the attachment's bytes through RoomService and saves them under the given name with
	/// the attachment's own MIME type.
	/// </summary>
	private async Task DownloadAsync(Jaw.Core.Files.FileAttachment content,string name)
	{
		_error=null;
		if(Services.GetService(typeof(IMediaTools)) is not IMediaTools media)
		{
			_error="Files can\'t be saved on this device.";
			return;
		}
		_busy="Downloading "+name+"…";
		StateHasChanged();
		try
		{
			// Null means no node or member has the content right now.
			if(await Rooms.GetFileAsync(content) is {} data)
			{
				await media.SaveAsync(data,name,content.MimeType);
				return;
			}
			_error=name+" isn\'t available right now: no node or member has it at the moment.";
		}
		finally
		{
			_busy=null;
		}
	}

	/// <summary>
	/// Shared wrapper for changes. action returns an error message or null, so _error ends up null
	/// exactly when the change succeeded. If action throws, _error stays null and the exception
	/// reaches the caller.
	/// </summary>
	private async Task RunAsync(string doing,Func<Task<string>> action)
	{
		_busy=doing;
		_error=null;
		// Re-render before awaiting, so the spinner and disabled buttons show while the change
		// runs.
		StateHasChanged();
		try
		{
			_error=await action();
		}
		finally
		{
			_busy=null;
		}
	}

	/// <summary>
	/// Unix milliseconds shown in local time using the current culture's general short date and
	/// time pattern ("g").
	/// </summary>
	private static string When(long unixMs)
		=>DateTimeOffset.FromUnixTimeMilliseconds(unixMs).ToLocalTime().ToString("g",System.Globalization.CultureInfo.CurrentCulture);

	/// <summary>
	/// Binary units with at most one decimal: 1023 gives "1023 B", 1536 gives "1.5 KB", and 1048576
	/// gives "1 MB".
	/// </summary>
	private static string Size(long bytes)=>bytes switch
	{
		< 1024 =>$"{bytes} B",
		< 1048576 =>$"{bytes/1024.0:0.#} KB",
		_ =>$"{bytes/1048576.0:0.#} MB",
	};
}
