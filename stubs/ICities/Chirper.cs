// Mod API stand-in: the chirper panel a mod moves or hides, its messages, and the extension told of them.
using UnityEngine;

namespace ICities
{
	public interface IChirper
	{
		IManagers managers { get; }

		bool DestroyBuiltinChirper();

		bool ShowBuiltinChirper(bool show);

		bool SetBuiltinChirperFree(bool free);

		bool SetBuiltinChirperAnchor(ChirperAnchor anchor);

		Vector2 builtinChirperPosition { get; set; }

		void SyncMessages();

		void DeleteMessage(IChirperMessage message);
	}

	public interface IChirperExtension
	{
		void OnCreated(IChirper chirper);

		void OnReleased();

		void OnMessagesUpdated();

		void OnNewMessage(IChirperMessage message);

		void OnUpdate();
	}

	// A chirper message as mods get it; the game's messages implement it.
	public interface IChirperMessage
	{
	}

	public enum ChirperAnchor
	{
		TopLeft,
		TopCenter,
		TopRight,
		BottomLeft,
		BottomCenter,
		BottomRight
	}
}
