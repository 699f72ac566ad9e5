/*
 * Code-behind for the main window that connects editor, schema, debugger, assistant and update
 * events to the window's own logic. Each editor gets a forwarder that turns its key, mouse, drop
 * and focus events into calls on the window for its tab. Schema, context and project events update
 * the connection tree and, only when they concern the current tab's connection, that tab's script
 * context. AnalyzeAsync keeps one cancellation source per tab, so a newer run cancels the older
 * one, and it applies results only while the text is unchanged. Assistant answers stream into the
 * tab's panel through the dispatcher, and each request's cancellation source is cleared when it
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.CodeCompletion;
using Microsoft.Extensions.Logging;
using QPad.App.Debugging;
using QPad.App.SchemaTree;
using QPad.Assistant;
using QPad.Context;
using QPad.Data;
using QPad.Debugging;
using QPad.EfCore;
using QPad.Licensing.Client;
using QPad.Schema;
using QPad.Settings;
using QPad.Updates;

namespace QPad.App;

public partial class MainWindow : Window
{
	/// <summary>
	/// System prompt sent ahead of the conversation on every assistant request, so answers follow
	/// QPad's script kinds, Dump, table members and code-block format.
	/// </summary>
	private const string AssistantInstructions =
		"You are the assistant in QPad, a Windows scratchpad for C# and SQL (like LINQPad). Help the user write, explain\r\n" +
		"and fix their query. Answer in the language the user writes in.\r\n" +
		"\r\n" +
		"How QPad runs code:\r\n" +
		"- \"C# Expression\": one expression; its value is shown. \"C# Statements\": statements like top-level code in\r\n" +
		"  Program.cs. \"C# Program\": a void Main() (or async Task Main()) with methods and classes around it. \"SQL\": SQL\r\n" +
		"  run directly against the tab's database; each result set is shown as a table, GO separates batches on SQL Server.\r\n" +
		"- .Dump() shows any value as a table or tree in the results, e.g. customers.Dump(\"Customers\"). Returns the value.\r\n" +
		"- Common namespaces (System, System.Linq, System.Collections.Generic, System.IO, System.Text, System.Threading.Tasks)\r\n" +
		"  need no using. await works at the top level.\r\n" +
		"- With a database connection, its tables are members of the query: Customers.Where(c => c.City == \"Oslo\").Take(20).\r\n" +
		"  For a generated model (linq2db) classes are singular and tables plural; tables outside the default schema are\r\n" +
		"  prefixed with the schema (Sales_Orders). Insert with this.Insert(entity); there is no SaveChanges.\r\n" +
		"- With the user's own EF Core DbContext, its DbSets are members, Context is the context itself, and SaveChanges() saves.\r\n" +
		"\r\n" +
		"When you write code, write it for the tab's language and connection, in one fenced code block with the language\r\n" +
		"(```csharp or ```sql), complete enough to replace the query or paste in. Keep explanations short. Do not invent\r\n" +
		"tables or columns: use the schema you are given, and say so when something the user asks for is not in it.";

	private sealed partial class EditorEventForwarder(MainWindow window, QueryTab tab)
	{
		/// <summary>
		/// Modifiers are compared for exact equality, so Ctrl+Shift+Space reaches only the second
		/// branch and never opens completion. Marking the event handled keeps the editor from
		/// typing the space or period itself. The returned tasks are discarded, so the key handler
		/// returns at once.
		/// </summary>
		internal void OnKeyDown(object? sender, KeyEventArgs e)
		{
			if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.Control)
			{
				e.Handled = true;
				// Completion is requested with no trigger character.
				_ = window.ShowCompletionAsync(tab, null, false);
			}
			else if (e.Key == Key.Space && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
			{
				e.Handled = true;
				_ = window.ShowParameterInfoAsync(tab, true);
			}
			else if ((e.Key == Key.Decimal || e.Key == Key.OemPeriod) && Keyboard.Modifiers == ModifierKeys.Control)
			{
				e.Handled = true;
				// Quick info and any open completion list are closed first, so the code actions
				// popup does not stack on top of them.
				window.HideQuickInfo();
				window.completionWindow?.Close();
				_ = window.ShowCodeActionsAsync(tab);
			}
		}

		internal void OnDrop(object sender, DragEventArgs e)
		{
			window.OnEditorDrop(tab, e);
		}

		internal void OnMouseHover(object sender, MouseEventArgs e)
		{
			_ = window.ShowHoverAsync(tab, e);
		}

		internal void OnMouseHoverStopped(object sender, MouseEventArgs e)
		{
			window.HideQuickInfo();
		}

		internal void OnGotFocus(object sender, RoutedEventArgs e)
		{
			window.ActivateDocument(tab);
		}
	}

	private void ReplaceWithAssistantCode(QueryTab document, string code)
	{
		// The final flag chooses between replacing the query (false) and inserting at the editor
		// (true).
		UseAssistantCode(document, code, false);
	}

	private void InsertAssistantCode(QueryTab document, string code)
	{
		UseAssistantCode(document, code, true);
	}

	private void CopyAssistantCode(string code)
	{
		Clipboard.SetText(code);
		StatusText.Text = "Copied the code to the clipboard.";
	}

	private static RoutedEventHandler ToRoutedHandler(Action action)
	{
		// Wraps an action as a click handler that ignores the sender and event arguments.
		return (sender, e) => action();
	}

	private void ApplySchemaChange(SchemaChangedEventArgs e)
	{
		ApplySchemaSnapshot(e.Snapshot);
	}

	private void ApplySchemaState(SchemaStateChangedEventArgs e)
	{
		// A state change for a connection that has no node in the tree is ignored.
		FindConnectionNode(e.ConnectionId)?.SetState(e.State, e.Error);
	}

	private void ApplyContextChange(ContextChangedEventArgs e)
	{
		// Only the current tab's context is refreshed; other tabs on the same connection are not
		// touched here.
		if (Current?.ConnectionId == e.Assembly.ConnectionId)
		{
			RefreshCurrentContext();
		}
	}

	private void ApplyProjectRebuilt(ProjectRebuiltEventArgs e)
	{
		// A rebuild reloads the tree node's schema and, if the current tab uses this connection,
		// prepares its script context again. Both run without being awaited.
		ConnectionNode? node = FindConnectionNode(e.ConnectionId);
		if (node != null)
		{
			_ = LoadSchemaAsync(node, true);
		}
		if (Current?.ConnectionId == e.ConnectionId)
		{
			ConnectionSettings? settings = ResolveConnection(Current);
			if (settings != null)
			{
				_ = PrepareScriptContextAsync(settings);
			}
		}
	}

	private static bool IsConnectionNode(ConnectionNode node, Guid id)
	{
		return node.Id == id;
	}

	private static bool UsesConnection(QueryTab document, ConnectionSettings settings)
	{
		return document.ConnectionId == settings.Id;
	}

	/// <summary>
	/// Items are added even when disabled, so the menu keeps the same layout in every state.
	/// </summary>
	private static void AddMenuItem(ContextMenu menu, string header, Action action, bool enabled = true)
	{
		MenuItem item = new MenuItem
		{
			Header = header,
			IsEnabled = enabled
		};
		item.Click += (sender, e) => action();
		menu.Items.Add(item);
	}

	private void UseConnectionInCurrentTab(ConnectionNode node)
	{
		QueryTab? document = Current;
		if (document != null)
		{
			SetDocumentConnection(document, node.Id);
		}
	}

	private void RefreshConnectionNode(ConnectionNode node)
	{
		_ = LoadSchemaAsync(node, true);
	}

	private void EditConnectionNode(ConnectionNode node)
	{
		EditConnection(node.Settings);
	}

	private void RemoveConnectionNode(ConnectionNode node)
	{
		RemoveConnection(node.Settings);
	}

	private EfScriptContext GetEfContext(ConnectionSettings settings)
	{
		return efContexts.GetContext(settings);
	}

	private void OnDebugStop(QueryTab document, DebugSession session, DebugStop stop)
	{
		// InvokeAsync queues the view update on the window's dispatcher, whatever thread raises
		// the stop.
		Dispatcher.InvokeAsync(() => ShowDebugStop(document, session, stop));
	}

	private void OnDebugSessionFinished(QueryTab document, DebugSession session)
	{
		Dispatcher.InvokeAsync(() => EndDebugView(document));
	}

	private static VariableNode CreateVariableNode(DebugSession session, DebugVariable variable)
	{
		return new VariableNode(variable, session.GetChildrenAsync);
	}

	/// <summary>
	/// Clears the fields only if the closed window is still the tracked one, so closing an older
	/// popup cannot drop a newer one.
	/// </summary>
	private void OnCompletionWindowClosed(CompletionWindow window)
	{
		if (completionWindow == window)
		{
			completionWindow = null;
			activeCompletionResult = null;
		}
	}

	private Task<CompletionResult?> RequestCompletionAsync(string text, ScriptKind kind, int offset, List<string> knownTables, ScriptDatabase? database, char? trigger)
	{
		// No cancellation token is passed, so the request runs to completion even if the editor
		// moves on.
		return ScriptCompleter.GetAsync(text, kind, offset, knownTables, database, trigger, default(CancellationToken));
	}

	private Task<SignatureHelp?> RequestSignatureHelpAsync(string text, ScriptKind kind, int offset, List<string> knownTables, ScriptDatabase? database)
	{
		return ScriptInsight.GetSignatureHelpAsync(text, kind, offset, knownTables, database, default(CancellationToken));
	}

	private void OnInsightWindowClosed(OverloadInsightWindow window)
	{
		if (insightWindow == window)
		{
			insightWindow = null;
		}
	}

	private Task<QuickInfo?> RequestQuickInfoAsync(string documentText, ScriptKind kind, int index, List<string> knownTables, ScriptDatabase? database)
	{
		return ScriptInsight.GetQuickInfoAsync(documentText, kind, index, knownTables, database, default(CancellationToken));
	}

	/// <summary>
	/// Starts a new analysis and cancels any earlier run for this tab. The text and kind are
	/// captured first, so both background tasks see the same snapshot.
	/// </summary>
	private async Task AnalyzeAsync(QueryTab document)
	{
		document.AnalyzeCts?.Cancel();
		CancellationTokenSource cancellationTokenSource = document.AnalyzeCts = new CancellationTokenSource();
		string text = document.Editor.Text;
		ScriptKind kind = document.Kind;
		if (kind == ScriptKind.Sql)
		{
			// SQL gets no analysis; markers and colours are cleared so nothing from an
			// earlier script kind lingers.
			document.Markers.Set(Array.Empty<CompileDiagnostic>(), text.Length);
			document.Colors.Set(Array.Empty<ClassifiedRange>(), text.Length);
			return;
		}
		try
		{
			(List<string> knownTables, ScriptDatabase? scriptDatabase) = await ResolveReferencesAsync(document);
			// Classification starts first and runs in parallel with compilation. Its result is
			// awaited only after the diagnostics have been applied, so error markers can appear
			// before colours.
			Task<IReadOnlyList<ClassifiedRange>> colors = Task.Run(() => ScriptClassifier.ClassifyAsync(text, kind, knownTables, scriptDatabase, cancellationTokenSource.Token), cancellationTokenSource.Token);
			IReadOnlyList<CompileDiagnostic> diagnostics = await Task.Run(() => ScriptCompiler.Analyze(text, kind, knownTables, scriptDatabase, cancellationTokenSource.Token), cancellationTokenSource.Token);
			// Stale results are dropped. For example, if the user types while the analysis runs,
			// Editor.Text no longer equals the captured text and nothing is applied.
			if (!cancellationTokenSource.IsCancellationRequested && document.Editor.Text == text)
			{
				document.Markers.Set(diagnostics, text.Length);
				if (document == Current)
				{
					// The problems list shows the active tab only, so other tabs update their
					// markers without refreshing it.
					ListProblems();
				}
			}
			IReadOnlyList<ClassifiedRange> classifications = await colors;
			if (!cancellationTokenSource.IsCancellationRequested && document.Editor.Text == text)
			{
				document.Colors.Set(classifications, text.Length);
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
		}
	}

	private async Task GetAssistantAnswerAsync(QueryTab document, string question)
	{
		// The licence is checked first, before the settings dialog can appear.
		if (!license.HasPremium)
		{
			AssistantMessage(document, "The AI assistant is a Pro feature: Pro, Educational or the Free trial. Click the license link at the top right.", ForegroundBrush);
			return;
		}
		AssistantConfig? assistantConfig = Settings.Assistant;
		// An incomplete configuration opens the settings dialog. Cancelling the dialog ends here,
		// and otherwise the settings are read again because the dialog may have changed them.
		if ((assistantConfig == null || !assistantConfig.IsComplete) && !ShowAssistantSettings())
		{
			return;
		}
		assistantConfig = Settings.Assistant;
		if (assistantConfig == null || !assistantConfig.IsComplete)
		{
			AssistantMessage(document, "Set up the assistant with a provider and your API key first (AI assistant settings…).", ForegroundBrush);
			return;
		}
		AssistantMessage(document, "You", CreateMessageText(question));
		IReadOnlyList<AssistantTurn> conversation = AssistantPrompt.Conversation(document.AssistantHistory, GetAssistantSchema(document), question);
		// Placeholder shown in the foreground brush until the first chunk clears that brush back
		// to the default.
		TextBox answerBox = CreateMessageText("Thinking…");
		answerBox.Foreground = ForegroundBrush;
		StackPanel stackPanel = AssistantMessage(document, "Assistant", answerBox);
		StringBuilder text = new StringBuilder();
		CancellationTokenSource cancellationTokenSource = document.AssistantCts = new CancellationTokenSource();
		UpdateAssistantState(document);
		try
		{
			bool stopped = false;
			try
			{
				// Each chunk is queued to the dispatcher, which appends it to the shared builder
				// and redraws the whole text. The panel scrolls only when this tab is visible.
				AssistantReply reply = await AssistantClients.Create(assistantConfig, null).StreamAsync(AssistantInstructions, conversation, chunk => Dispatcher.InvokeAsync(() =>
				{
					if (text.Length == 0)
					{
						answerBox.ClearValue(Control.ForegroundProperty);
					}
					text.Append(chunk);
					answerBox.Text = text.ToString();
					if (document == Current)
					{
						assistantScroll.ScrollToEnd();
					}
				}), cancellationTokenSource.Token);
				// Awaiting an empty dispatcher call lets any chunk updates still queued run first,
				// so the final answer is not overwritten by a late chunk.
				await Dispatcher.InvokeAsync(() => { });
				ShowAssistantAnswer(document, stackPanel, answerBox, reply.Text);
				if (reply.Refused)
				{
					AssistantMessage(document, "The provider declined to answer this. Try asking in another way.", ForegroundBrush);
				}
				else if (reply.Truncated)
				{
					AssistantMessage(document, "The answer reached the length limit and was cut off.", ForegroundBrush);
				}
				// The history gets the question and answer as a pair, and only when text came
				// back. Failed, stopped or empty replies leave no turn behind.
				if (reply.Text.Length > 0)
				{
					document.AssistantHistory.Add(new AssistantTurn(true, question));
					document.AssistantHistory.Add(new AssistantTurn(false, reply.Text));
				}
			}
			catch (OperationCanceledException)
			{
				// Stopping keeps whatever text has streamed so far and shows it as the answer.
				stopped = true;
			}
			catch (AssistantException ex)
			{
				// On a provider error the placeholder is removed and the message is shown in the
				// error brush. Other exceptions propagate, but the finally block still runs.
				stackPanel.Children.Remove(answerBox);
				AssistantMessage(document, ex.Message, ErrorBrush);
				logger.LogInformation("The AI assistant could not answer: {Message}", ex.Message);
			}
			if (stopped)
			{
				await Dispatcher.InvokeAsync(() => { });
				ShowAssistantAnswer(document, stackPanel, answerBox, text.ToString());
				AssistantMessage(document, "Stopped.", ForegroundBrush);
			}
		}
		finally
		{
			// Every exit disposes and clears the tab's source, so UpdateAssistantState sees no
			// request in progress.
			cancellationTokenSource.Dispose();
			document.AssistantCts = null;
			UpdateAssistantState(document);
		}
	}

	private async Task CheckForUpdateAsync()
	{
		// The skipped version is passed to the check, and a null result means there is nothing to
		// offer.
		AvailableUpdate? update = await updates.CheckAsync(Settings.Current.SkippedUpdateVersion, default(CancellationToken));
		if (update == null)
		{
			return;
		}
		UpdateDialog dialog = new UpdateDialog(update, LicenseEnvironment.Default.AppVersion)
		{
			Owner = this
		};
		dialog.ShowDialog();
		// Only a Skip choice is saved; any other choice leaves the settings unchanged.
		if (dialog.Choice == UpdateChoice.Skip)
		{
			Settings.Update((UserSettings settings) => SkipUpdate(settings, update));
		}
	}
}
