namespace GarvaLor.Tests;

/// <summary>Public keys made with ssh-keygen, with its RFC 4716 and PKCS#8 exports.</summary>
internal static class TestKeys
{
    public const string Ed25519 =
        "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIMVtR3cEtHQVilfSh5Itw41yMn+j5h40U9FH2NKflk/o";

    public const string Ed25519Rfc4716 = """
        ---- BEGIN SSH2 PUBLIC KEY ----
        Comment: "256-bit ED25519, converted by root@vm from OpenSSH"
        AAAAC3NzaC1lZDI1NTE5AAAAIMVtR3cEtHQVilfSh5Itw41yMn+j5h40U9FH2NKflk/o
        ---- END SSH2 PUBLIC KEY ----
        """;

    public const string Rsa =
        "ssh-rsa AAAAB3NzaC1yc2EAAAADAQABAAABAQC91FR4ocp7oz/MUJWBCdhBxDyB0bwAgopfp9H9g4/vxTRcqsQNy9FATKEovQjq1nyxErS9FmMYSqdXIJ7nh3/x8/TR0HVQIH+316DCuE+49LQszynJSDT24eshisYkCSAsQX4fuPC41TfO7VlpA4Dl0HVeUDW1V4A+QhbWMHz+I6aDgsVvp+GhWqVoOJazqr5ezDACVm/ZVCw88HR7BHejBlHI38Qoe9fmEnp2d8pvf+pDS4iRqbBFsLcZNMrz6q2GTz1q90rzFNFjm+p4lNNnNEHVr41yzr/zXa1AUVxMJjft/KihS1FMk4YG4e4FckfTYeUsO4HYrFlschH31mGH";

    public const string RsaPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAvdRUeKHKe6M/zFCVgQnY
        QcQ8gdG8AIKKX6fR/YOP78U0XKrEDcvRQEyhKL0I6tZ8sRK0vRZjGEqnVyCe54d/
        8fP00dB1UCB/t9egwrhPuPS0LM8pyUg09uHrIYrGJAkgLEF+H7jwuNU3zu1ZaQOA
        5dB1XlA1tVeAPkIW1jB8/iOmg4LFb6fhoVqlaDiWs6q+XswwAlZv2VQsPPB0ewR3
        owZRyN/EKHvX5hJ6dnfKb3/qQ0uIkamwRbC3GTTK8+qthk89avdK8xTRY5vqeJTT
        ZzRB1a+Ncs6/812tQFFcTCY37fyooUtRTJOGBuHuBXJH02HlLDuB2KxZbHIR99Zh
        hwIDAQAB
        -----END PUBLIC KEY-----
        """;

    public const string Ecdsa384 =
        "ecdsa-sha2-nistp384 AAAAE2VjZHNhLXNoYTItbmlzdHAzODQAAAAIbmlzdHAzODQAAABhBDDzlezYB0iWyb+iGBQc9uruCOzauRKqdp0LeQax7DIkU8v9r3s327eXmnWXiBKKEO9Be+VrzbncDwQidVK5HNP3pzYTAopvJOJTrW9ph5mqq4EeUT+gXrdDII4buAfcxA==";

    public const string Ecdsa384Pem = """
        -----BEGIN PUBLIC KEY-----
        MHYwEAYHKoZIzj0CAQYFK4EEACIDYgAEMPOV7NgHSJbJv6IYFBz26u4I7Nq5Eqp2
        nQt5BrHsMiRTy/2vezfbt5eadZeIEooQ70F75WvNudwPBCJ1Urkc0/enNhMCim8k
        4lOtb2mHmaqrgR5RP6Bet0Mgjhu4B9zE
        -----END PUBLIC KEY-----
        """;

    public const string Ecdsa384Rfc4716 = """
        ---- BEGIN SSH2 PUBLIC KEY ----
        Comment: "384-bit ECDSA, converted by root@vm from OpenSSH"
        AAAAE2VjZHNhLXNoYTItbmlzdHAzODQAAAAIbmlzdHAzODQAAABhBDDzlezYB0iWyb+iGB
        Qc9uruCOzauRKqdp0LeQax7DIkU8v9r3s327eXmnWXiBKKEO9Be+VrzbncDwQidVK5HNP3
        pzYTAopvJOJTrW9ph5mqq4EeUT+gXrdDII4buAfcxA==
        ---- END SSH2 PUBLIC KEY ----
        """;
}
