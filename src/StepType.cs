// The referral steps in the order they are reached (ReferralTable steps back with currentStep - 1).
public enum StepType
{
    Basic,
    Agent,
    Free,
    Crypto,
    Nft
}
