/*
 * Posts a colored system message to the chat by passing it to Chat.
 */
using UnityEngine;

public class FeedbackUI {

	public static void PostSystemMessage(string message, Color color) {
		Chat.PostSystemMessage(message, color);
	}

}
