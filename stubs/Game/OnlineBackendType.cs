// Stand-in for the host game: OnlineBackendType (how a session connects).

public enum OnlineBackendType { Steamworks, PlayFab, CustomSocket, CrossPlatform }
