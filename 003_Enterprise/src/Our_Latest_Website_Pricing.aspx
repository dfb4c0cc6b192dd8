<%@ Page Title="Our Latest Website Pricing" Language="C#" MasterPageFile="~/Home.Master" AutoEventWireup="true" Inherits="Enterprise.Our_Latest_Website_Pricing" %>
<asp:Content ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1>Our Latest Website Pricing</h1>
</asp:Content>
