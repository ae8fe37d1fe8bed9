// What AudioManager calls each frame on every registered manager that makes sound.
public interface IAudibleManager
{
	void PlayAudio(AudioManager.ListenerInfo listenerInfo);
}
