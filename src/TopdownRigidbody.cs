using Mirror;
public class TopdownRigidbody : NetworkBehaviour { }
