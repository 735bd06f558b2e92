// What LoginWalletManager retries once the access token has been refreshed.
public enum PlayerRefreshTokenState
{
    Login,
    Delete
}
