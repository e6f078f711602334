/*
 * Routes each posted Notification to the handlers registered for its type, in registration order,
 * through one shared static instance. A handler added twice is called twice, and removeListener
 * takes out only its first match. Posting a type with no listeners does nothing.
 */
using System;
using System.Collections.Generic;

public class NotificationCenter {

	public static readonly NotificationCenter defaultCenter = new NotificationCenter ();

	private readonly Dictionary<NotificationType, List<Action<Notification>>> listeners = new Dictionary<NotificationType, List<Action<Notification>>> ();

	public void addListener (Action<Notification> handler, NotificationType type) {
		if (!listeners.ContainsKey (type)) {
			listeners[type] = new List<Action<Notification>> ();
		}
		listeners[type].Add (handler);
	}

	public void removeListener (Action<Notification> handler, NotificationType type) {
		if (listeners.ContainsKey (type)) {
			listeners[type].Remove (handler);
		}
	}

	// A copy is walked so a handler may add or remove listeners while the notification is handed on.
	public void postNotification (Notification note) {
		if (listeners.ContainsKey (note.type)) {
			foreach (Action<Notification> handler in listeners[note.type].ToArray ()) {
				handler (note);
			}
		}
	}
}
